/*
 * Contract for fetching an installer into a directory, reporting success and the saved path.
 */
namespace MIROVIA.BrareNor.ClientUpdater.Features
{
    internal interface ISlDownloader
    {
        bool DownloadInstaller(string downloadLink, string destDirPath, out string destFullPath);
    }
}
