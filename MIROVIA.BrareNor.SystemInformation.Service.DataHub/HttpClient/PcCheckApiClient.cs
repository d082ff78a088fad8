/*
 * Asks the server whether this PC may have its information collected, and registers it.
 * CheckCanRetrievePCLogs first has SysInfo write an encrypted base-information file into the
 * output directory. PCCheckAndRegistrationAsync then reads that file into a request together with
 * the user ID, the OS version and this assembly's version, and posts it through InventoryService.
 * WebApiUtils.HandleResponse maps the reply to a PcInfoResult, and a successful reply that denies
 * collection is turned into a failure. Apart from the two directory checks, exceptions are caught
 * and returned as ProcessStatus codes instead of being thrown.
 */
using AuthMgr.Entity.Dto;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using MIROVIA.BrareNor.SystemInformation.WebClient;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Windows;
using MIROVIA.BrareNor.SystemInformation.Windows.Enum;
using DeskTopTimerecorder.Entity.Dto;
using System.Net;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.HttpClient
{
    /// <summary>
    /// PCチェックAPI用クライアント
    /// </summary>
    internal class PcCheckApiClient
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private LoggingService _logger;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal PcCheckApiClient()
        {
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// PC情報を送信する
        /// </summary>
        /// <param name="sessionEventData">セッションイベント関連情報</param>
        /// <param name="rootUrl">APIのルートURL</param>
        /// <param name="outputDirectory">出力先ディレクトリ</param>
        internal async Task<PcInfoResult> CheckCanRetrievePCLogs(SessionEventData sessionEventData, string rootUrl, string outputDirectory)
        {
            // These two checks sit outside the try blocks, so a missing or blank directory throws
            // to the caller rather than producing a PcInfoResult.
            if (string.IsNullOrWhiteSpace(outputDirectory)) { throw new ArgumentNullException(nameof(outputDirectory)); }
            if (!Directory.Exists(outputDirectory)) { throw new DirectoryNotFoundException(outputDirectory); }

            // If RunInventory returns an empty or null name, the argument check in
            // PCCheckAndRegistrationAsync throws, and the catch below reports FailedPCCheck.
            string fullFileName = string.Empty;
           
            // システム情報ファイルを作成する。
            _logger.PrintDebugLog("Create htSysBase.json start");
            try
            {
                SysInfo sysInfo = new SysInfo()
                {
                    //ファイルの暗号化を行う
                    FileEncrypt = true,
                    SkipDataCollectionIfFileExistsToday = true,
                    //htSysBase.jsonを作成する。
                    CollectMode = CollectMode.SystemBaseOnly
                };
                // The full path returned here is the file read and sent in the next step;
                // sessionEventData is dereferenced inside the try, so failures at this point
                // become FailedCreateSysBaseFile.
                fullFileName = sysInfo.RunInventory(outputDirectory, sessionEventData.WindowsUser);
            }
            catch (Exception e)
            {
                _logger.PrintErrLog(e);
                // The base info file could not be created. Nothing is sent in that case.
                return new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.FailedCreateSysBaseFile, e.Message);
            }

            _logger.PrintDebugLog("Create htSysBase.json end. sysBaseFileFullName：" + fullFileName);
            _logger.PrintDebugLog("Send htSysBase.json start");
            try
            {
                var result = await PCCheckAndRegistrationAsync(fullFileName, sessionEventData.WindowsUser.User.ToString(), sessionEventData.UserInfo, rootUrl);
                // HandleResponse is evaluated first so that Result is read only when the HTTP call
                // and the API code both succeeded; on failure the condition short-circuits before
                // touching Result.
                var response = WebApiUtils.HandleResponse(result);
                // A successful call can still deny monitoring. UnauthorizedPCInformation signals
                // "PC not subject to collection" to the caller as a non-success result.
                if (response.IsSuccess && !result.Result.AllowPCInfo) 
                {
                    _logger.PrintDebugLog("This PC is not subject to data collection.");
                    return new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.UnauthorizedPCInformation, null); 
                }
                else { return response; }
            }
            catch (Exception e)
            {
                _logger.PrintErrLog(e);
                // FailedPCCheck covers any exception thrown while sending or reading the file, as
                // distinct from an HTTP or API failure.
                return new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.FailedPCCheck, e.Message);
            }
            finally 
            { 
                // The finally block writes the end log on every exit from the send step, including
                // the early return for a denied PC.
                _logger.PrintDebugLog("Send htSysBase.json end"); 
            }
        }

        /// <summary>
        /// PCチェックAPIを呼び出す
        /// </summary>
        /// <param name="sysBaseFileFullName">システムのベース情報を格納したファイルのフルパス</param>
        /// <param name="uid">UID</param>
        /// <param name="userInfo">ユーザー情報</param>
        /// <param name="rootUrl">APIのルートURL</param>
        /// <returns>IWebApiResponse型の戻り値を返す。</returns>
        private async Task<TargetCheckAndRegistrationResponse> PCCheckAndRegistrationAsync(string sysBaseFileFullName, string uid, UserDTO userInfo, string rootUrl)
        {
            #region Check Argument
            // These checks throw inside the caller's try block, so any of them ends as a
            // FailedPCCheck result carrying the exception message.
            if (string.IsNullOrEmpty(uid)) { throw new ArgumentNullException(nameof(uid)); }
            if (userInfo == null) { throw new ArgumentNullException(nameof(userInfo)); }
            if (string.IsNullOrEmpty(rootUrl)) { throw new ArgumentNullException(nameof(rootUrl)); }
            if (string.IsNullOrEmpty(sysBaseFileFullName)) { throw new ArgumentNullException(nameof(sysBaseFileFullName)); }
            if (!System.IO.File.Exists(sysBaseFileFullName)) { throw new FileNotFoundException(sysBaseFileFullName); }
            #endregion

            var progVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString() ?? string.Empty;

            var param = new TargetCheckAndRegistrationParameter();
            param.ClientVersion = "1.0";
            param.QueryCount = 0;
            param.UserId = userInfo.UserId;
            // For an OS version of 10.0.19045.0 this produces "win10.0.19045.0".
            param.OSVersion = "win" + Environment.OSVersion.Version.ToString();
            param.ClientAssemblyVersion = progVersion;

            // The file is opened read-only, loaded whole into BaseInfoFile and closed by the using
            // block before the network call starts.
            using (FileStream stream = new FileStream(sysBaseFileFullName, FileMode.Open, FileAccess.Read))
            {
                byte[] setBytes = new byte[stream.Length];
                stream.Read(setBytes, 0, (int)stream.Length);
                param.BaseInfoFile = setBytes;
            }

            IWebProxy webproxy = null;
            // Proxy settings are read from the stored configuration on each call; with none set,
            // null is passed to InventoryService.
            SettingDTO settingDTO = AuthLib.Settings.getConfig(true);
            if (settingDTO.Proxy != null)
            {
                webproxy = settingDTO.Proxy.CreateWebProxy();         
            }
            return await new InventoryService(rootUrl, webproxy).TargetCheckAndRegistrationAsync(param);
        }
    }
}
