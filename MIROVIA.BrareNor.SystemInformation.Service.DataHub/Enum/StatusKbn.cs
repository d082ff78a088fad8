namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum
{
    /// <summary>
    /// Status code type
    /// </summary>
    public enum StatusKbn
    {
        /// <summary>
        /// Http Status code (https://developer.mozilla.org/ja/docs/Web/HTTP/Status)
        /// </summary>
        HttpStatusCode = 0,
        /// <summary>
        /// API Status code
        /// </summary>
        ApiStatusCode,
        /// <summary>
        /// Program-defined status code
        /// </summary>
        ProgramDefined

    }
}
