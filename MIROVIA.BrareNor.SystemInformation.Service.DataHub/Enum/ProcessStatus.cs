namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum
{
    /// <summary>
    /// Status (unique error code) of the service
    /// </summary>
    public enum ProcessStatus
    {
        /// <summary>
        /// Normal Termination
        /// </summary>
        Success = 0,
        /// <summary>
        /// Error acquiring URLs for setting files, etc.
        /// </summary>
        FailedURL = 1000,
        /// <summary>
        /// Failed to create the definition-system-information file set on the server
        /// </summary>
        FailedCreateSysBaseFile = 2000,
        /// <summary>
        /// PC is not allowed
        /// </summary>
        UnauthorizedPCInformation = 2500,
        /// <summary>
        /// PC Check API failed.
        /// </summary> 
        FailedPCCheck = 2999,
        /// <summary>
        /// Failed to create the target definition-system-information file
        /// </summary>
        FailedCreateSysInfoFile = 3000,
        /// <summary>
        /// API Execution fails
        /// </summary>
        FailedSendPCData = 3999,

        // ★When adding a new one, add it at the end.

        /// <summary>
        /// Retry failure => Records
        /// </summary>
        RetryError = 9000,
        /// <summary>
        /// Other errors
        /// </summary>
        OtherException = 9999
    }
}
