/*
 * Fetches the messages for a logged-on user from the message API. GetMessages checks its arguments
 * and fills a request parameter from the session's user ID, the Windows SID and the caller's UUID.
 * It picks up a proxy from the stored configuration and calls MessageService. It returns the
 * message list only when the HTTP call and the API code both report success; otherwise it logs the
 * failure through WebApiUtils and returns null, so callers must handle a null list.
 */
using DeskTopTimerecorder.Entity.Dto;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils;
using MIROVIA.BrareNor.SystemInformation.WebClient;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.HttpClient
{
    /// <summary>
    /// メッセージ情報API用クライアント
    /// </summary>
    internal class MessageApiClient
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private LoggingService _logger;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal MessageApiClient()
        {
            _logger = LoggingService.GetInstance();
        }


        /// <summary>
        /// メッセージを取得する
        /// </summary>
        /// <param name="sessionEventData">セッションイベント関連情報</param>
        /// <param name="uuid">Uuid</param>
        /// <param name="rootUrl">APIのルートURL</param>
        /// <returns>メッセージ情報のリスト</returns>
        internal async Task<List<Message>> GetMessages(SessionEventData sessionEventData, string uuid, string rootUrl)
        {
            #region Check Argument
            if (sessionEventData == null) { throw new ArgumentNullException(nameof(sessionEventData)); }
            // nameof on a member access yields only the last name, so the exception reports
            // "WindowsUser" rather than the full path.
            if (sessionEventData.WindowsUser == null) { throw new ArgumentNullException(nameof(sessionEventData.WindowsUser)); }
            if (sessionEventData.UserInfo == null) { throw new ArgumentNullException(nameof(sessionEventData.UserInfo)); }
            // A whitespace-only uuid is rejected here, while rootUrl below is only checked for
            // null or empty.
            if (string.IsNullOrWhiteSpace(uuid)) { throw new ArgumentNullException(nameof(uuid)); }
            if (string.IsNullOrEmpty(rootUrl)) { throw new ArgumentNullException(nameof(rootUrl)); }
            #endregion
            _logger.PrintDebugLog("Receive Message start");
            var param = new ReceiveMessageParameter();
            param.ClientVersion = "1.0";
            param.QueryCount = 0;
            param.UserId = sessionEventData.UserInfo.UserId;
            param.Uuid = uuid;
            // The account's SID in its string form (the S-1-5-... notation) is sent as Sid.
            param.Sid = sessionEventData.WindowsUser.User.ToString();
           
            IWebProxy webproxy = null; 
            SettingDTO settingDTO = AuthLib.Settings.getConfig(true);
            // With no proxy configured, null is passed to MessageService.
            if (settingDTO.Proxy != null)
            {
                webproxy = settingDTO.Proxy.CreateWebProxy();
            }
            var result = await new MessageService(rootUrl, webproxy).GetMessagesAsync(param);

            List<Message> messageInfo = null;
            // The null test comes first so the status properties are never read from a missing
            // response, and a successful HTTP reply with a nonzero API Code still counts as
            // failure.
            if (result.HttpResponse != null && result.HttpResponse.IsSuccessStatusCode && result.Code == 0)
            {
                messageInfo = result.Result.Messages;
            }
            else
            {
                WebApiUtils.WriteLogHttpRequestError(result);
            }
            _logger.PrintDebugLog("Receive Message end");
            return messageInfo;
        }

    }
}
