/*
 * Calls the client update-info endpoint and turns its decrypted JSON body into a
 * GetUpdateInfoResponse. Sending, retrying and decryption are done by WebApiBase; this class
 * supplies the page id and the RESPONSE_AES_PASSWORD setting.
 */
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto.Impl;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Newtonsoft.Json;
using System.Net;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi
{
    /// <summary>
    /// Update Info API Class
    /// </summary>
    public class UpdateInfoService : WebApiBase
    {
        #region 定数

        /// <summary>
        /// クライアントアップデート情報取得API PageID
        /// </summary>
        private const string PAGE_ID_GET_CLIENT_UPDATE_INFO = "/user/get_client_update_info";

        #endregion 定数

        /// <summary>
        /// Update Info Client Constructor
        /// </summary>
        /// <param name="baseUrl">基準URL</param>
        public UpdateInfoService(string baseUrl) : this(baseUrl, null)
        {
            // 処理なし
        }

        /// <summary>
        /// Update Info Client Constructor
        /// </summary>
        /// <param name="baseUrl">基準URL</param>
        public UpdateInfoService(string baseUrl, IWebProxy proxy) : base(baseUrl, proxy)
        {
            // 処理なし
        }

        /// <summary>
        /// アップデート情報取得API実行
        /// </summary>
        /// <returns>APIレスポンス</returns>
        public async Task<GetUpdateInfoResponse> GetUpdateInfoAsync()
        {
            // The password is read on each call, so a changed setting applies to the next request.
            var resPassword = AppCommonConfig.GetValue("RESPONSE_AES_PASSWORD");
            // ウェブAPIリクエスト
            HttpResponse response = await SendRequestAsync(PAGE_ID_GET_CLIENT_UPDATE_INFO, resPassword);

            GetUpdateInfoResponse getUpdateInfo = new GetUpdateInfoResponse();
            // UpdateInfo is filled only from a successful, non-blank result and otherwise stays
            // null, while HttpResponse is always attached for the caller's status checks.
            if (response.IsSuccess && !string.IsNullOrWhiteSpace(response.Result))
            {
                getUpdateInfo.UpdateInfo = JsonConvert.DeserializeObject<UpdateInfo>(response.Result);
            }

            getUpdateInfo.HttpResponse = response;
            return getUpdateInfo;
        }
    }
}
