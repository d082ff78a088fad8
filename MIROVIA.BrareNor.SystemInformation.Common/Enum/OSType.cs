/*
 * Declares the OS kinds with fixed numeric codes 0 and 1.
 */
namespace MIROVIA.BrareNor.SystemInformation.Common.Enum
{
    /// <summary>
    /// OS種類
    /// </summary>
    public enum OSType
    {
        Windows = 0,
        Mac = 1
    }
}
