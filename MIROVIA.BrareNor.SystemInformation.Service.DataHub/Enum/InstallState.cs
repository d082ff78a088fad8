namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum
{
    /// <summary>
    /// Installer、Status on the service side
    /// </summary>
    public enum InstallState
    {
        /// <summary>
        /// Installer begins (the moment it starts)
        /// </summary>
        Beginning = 0,
        /// <summary>
        /// During service processing
        /// </summary>
        DuringService,
        /// <summary>
        /// Installer ends
        /// </summary>
        End
    }
}
