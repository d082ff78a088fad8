/*
 * Downloads an installer over HTTP into a given folder. The file name comes from the
 * INSTALLER_FILE_NAME config value and the proxy from the AuthLib settings. DownloadInstaller
 * hands the transfer to DownloaderHTTP and sets destFullPath only when that transfer reports
 * success. Any exception is logged and ends as a false result with a null path.
 */
using MIROVIA.BrareNor.ClientUpdater.Utils.FromAuthLib;

using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;

using AuthLib;

using System;
using System.IO;

namespace MIROVIA.BrareNor.ClientUpdater.Features
{
    internal class SlLegacyDownloader : ISlDownloader
    {
        private readonly LoggingService _logger;

        public SlLegacyDownloader()
        {
            this._logger = LoggingService.GetInstance();
        }

        public bool DownloadInstaller(string downloadLink, string destDirPath, out string destFullPath)
        {
            this._logger.PrintDebugLog("DownloadInstaller start.");

            var result = false;
            // The out path stays null unless the download succeeds, so callers should test the
            // returned bool before using it.
            destFullPath = null;
            try
            {
                var installerFileName = AppCommonConfig.GetValue("INSTALLER_FILE_NAME");

                var setting = Settings.getConfig(true);

                _logger.PrintDebugLog($"downloadLink : {downloadLink}, destDirPath : {destDirPath}",System.Array.Empty<object>());

                _logger.PrintInfoLog("Updater download start. ",System.Array.Empty<object>());
                //ファイル転送オブジェクト生成
                var downloaderHTTP = new DownloaderHTTP();

                //ファイル転送実施
                result = downloaderHTTP.Download(downloadLink, setting.Proxy.CreateWebProxy(), Path.Combine(destDirPath, installerFileName));

                _logger.PrintInfoLog($"Updater download end. (result:{result})");
                
                if(result)
                {
                    // This is the same path given to DownloaderHTTP as its target, built again
                    // from the same two parts.
                    destFullPath = Path.Combine(destDirPath, installerFileName);
                }
            }
            catch(Exception e)
            {
                this._logger.PrintErrLog(e);
            }

            this._logger.PrintDebugLog("DownloadInstaller end.");

            return result;
        }
    }
}
