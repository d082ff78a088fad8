/*
 * Uploads the full inventory of this PC to the server. SendPCLogs has SysInfo produce an encrypted
 * inventory file in the output directory. SendPCLogsAsync then reads the file into an
 * InventoryUpdateParameter with the user ID and posts it through
 * InventoryService.SendInventoryAsync. WebApiUtils.HandleResponse maps the reply to a
 * PcInfoResult. Unlike the PC check, the reply is not inspected for a permission flag, so whatever
 * HandleResponse judges a success is returned as success.
 */
using AuthMgr.Entity.Dto;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using MIROVIA.BrareNor.SystemInformation.WebClient;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using System;
using System.IO;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils;
using MIROVIA.BrareNor.SystemInformation.Windows;
using MIROVIA.BrareNor.SystemInformation.Windows.Enum;
using DeskTopTimerecorder.Entity.Dto;
using System.Net;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.HttpClient
{
    /// <summary>
    /// PC情報送信API用クライアント
    /// </summary>
    internal class SendPcInfoApiClient
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private LoggingService _logger;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal SendPcInfoApiClient()
        {
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// PC情報を送信する
        /// </summary>
        /// <param name="sessionEventData">セッションイベント関連情報</param>
        /// <param name="rootUrl">APIのルートURL</param>
        /// <param name="outputDirectory">出力先ディレクトリ</param>
        internal async Task<PcInfoResult> SendPCLogs(SessionEventData sessionEventData, string rootUrl, string outputDirectory)
        {
            // Thrown before the try blocks, so a bad directory reaches the caller as an exception,
            // not as a result.
            if (string.IsNullOrWhiteSpace(outputDirectory)) { throw new ArgumentNullException(nameof(outputDirectory)); }
            if (!Directory.Exists(outputDirectory)) { throw new DirectoryNotFoundException(outputDirectory); }

            // Stays empty if RunInventory throws; an empty returned name makes SendPCLogsAsync
            // throw ArgumentNullException, which the second catch reports as FailedSendPCData.
            string fullFileName = string.Empty;
            // システム情報ファイルを作成する。
            _logger.PrintDebugLog("Create htSysInfo.json start");
            try
            {
                SysInfo sysInfo = new SysInfo()
                {
                    //ファイルの暗号化を行う
                    FileEncrypt = true,
                    SkipDataCollectionIfFileExistsToday = true,
                    //htSysInfo.jsonを作成する。
                    CollectMode = CollectMode.All
                };
                // CollectMode.All produces the full inventory file, as opposed to the base
                // file used by the PC check.
                fullFileName = sysInfo.RunInventory(outputDirectory, sessionEventData.WindowsUser);
            }
            catch (Exception e)
            {
                _logger.PrintErrLog(e);
                // The inventory file could not be produced. The upload is skipped.
                return new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.FailedCreateSysInfoFile, e.Message);
            }

            _logger.PrintDebugLog("Create htSysInfo.json end. sysInfoFileFullName：" + fullFileName);
            _logger.PrintDebugLog("Send htSysInfo.json start");
            try
            {
                // The account SID string and the session's UserDTO come straight from
                // sessionEventData, and any exception while reading them is turned into
                // FailedSendPCData by the catch below.
                var result = await SendPCLogsAsync(fullFileName, sessionEventData.WindowsUser.User.ToString(), sessionEventData.UserInfo, rootUrl);
                // HandleResponse gives Success only when the HTTP call succeeded and the API Code
                // is 0, and it logs every other outcome.
                return WebApiUtils.HandleResponse(result);
            }
            catch (Exception e)
            {
                _logger.PrintErrLog(e);
                // An exception occurred during the upload step. The matching code for the PC
                // check is FailedPCCheck.
                return new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.FailedSendPCData, e.Message);
            }
            finally 
            { 
                // Runs after both the normal return and the catch, so the start and end logs of
                // the send step pair up.
                _logger.PrintDebugLog("Send htSysInfo.json end"); 
            }
        }

        /// <summary>
        /// PC情報送信APIを呼び出す
        /// </summary>
        /// <param name="sysInfoFileFullName">インベントリ情報ファイルのフルパス</param>
        /// <param name="uid">UID</param>
        /// <param name="userInfo">ユーザー情報</param>
        /// <param name="rootUrl">APIのルートURL</param>
        /// <returns>IWebApiResponse型の戻り値を返す。</returns>
        private async Task<InventoryUpdateResponse> SendPCLogsAsync(string sysInfoFileFullName, string uid, UserDTO userInfo, string rootUrl)
        {
            #region チェック、リクエスト内容の作成
            #region チェック
            // Each failed check throws inside the try block of SendPCLogs and so comes back as a
            // FailedSendPCData result with the exception message.
            if (string.IsNullOrEmpty(uid)) { throw new ArgumentNullException(nameof(uid)); }
            if (userInfo == null) { throw new ArgumentNullException(nameof(userInfo)); }
            if (string.IsNullOrEmpty(rootUrl)) { throw new ArgumentNullException(nameof(rootUrl)); }
            if (string.IsNullOrEmpty(sysInfoFileFullName)) { throw new ArgumentNullException(nameof(sysInfoFileFullName)); }
            if (!System.IO.File.Exists(sysInfoFileFullName)) { throw new FileNotFoundException(sysInfoFileFullName); }
            #endregion

            // Only the user ID and the file contents vary per call; ClientVersion and QueryCount
            // are fixed.
            var param = new InventoryUpdateParameter();
            param.ClientVersion = "1.0";
            param.QueryCount = 0;
            param.UserId = userInfo.UserId;
            #endregion
            // The file is read whole and closed before the network call, so the upload holds no
            // handle on it.
            using (FileStream stream = new FileStream(sysInfoFileFullName, FileMode.Open, FileAccess.Read))
            {
                byte[] setBytes = new byte[stream.Length];
                stream.Read(setBytes, 0, (int)stream.Length);
                param.SysInfoFile = setBytes;
            }


            IWebProxy webproxy = null;
            // A configured proxy is created per call; otherwise null is passed to
            // InventoryService.
            SettingDTO settingDTO = AuthLib.Settings.getConfig(true);
            if (settingDTO.Proxy != null)
            {
                webproxy = settingDTO.Proxy.CreateWebProxy();
            }
            return await new InventoryService(rootUrl, webproxy).SendInventoryAsync(param);
        }
    }
}
