namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum
{
    /// <summary>
    /// Status of processing result
    /// </summary>
    public enum ApiResponseStatus
    {
        /// <summary>
        /// Normal termination
        /// </summary>
        Success = 0,
        /// <summary>
        /// API error termination
        /// </summary>
        ApiError,
        /// <summary>
        /// Http communication error termination（Timeout, SSL and other errors
        /// </summary>
        HttpError,
        /// <summary>
        /// Failure to run an internal process
        /// </summary>
        ExecutionFailed,

        // ★When adding a new one, add it at the end.

        /// <summary>
        /// Other error terminations
        /// </summary>
        Unknown,
    }
}
