/*
 * Fetches the latest update information from the server for a given root URL. The internal method
 * wraps the private call, accepting the result only when the HTTP exchange fully succeeded with
 * status 200 and otherwise logging the failure; the private call builds an UpdateInfoService with
 * the proxy taken from the AuthLib configuration.
 */
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto.Impl;
using MIROVIA.BrareNor.ClientUpdater.Utils;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi
{
    /// <summary>
    ///  アップデート情報を取得するAPIクライアント
    /// </summary>
    class GetUpdateInfoClient
    {
        private readonly LoggingService _logger;

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        internal GetUpdateInfoClient()
        {
            this._logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// アップデート情報取得APIを呼び出す
        /// </summary>
        /// <returns>APIレスポンス</returns>
        internal async Task<UpdateInfo> GetUpdateInfo(String rootUrl)
        {
            _logger.PrintDebugLog("GetUpdateInfo start");
            // Starts as an UpdateInfo with every field null, so a failed response returns that
            // object instead of null.
            var updateInfo = new UpdateInfo();
            try
            {
                // 呼出し
                var response = await GetUpdateInfoAsync(rootUrl);

                // レスポンス判定
                if (response.HttpResponse != null && response.HttpResponse.IsSuccess && response.HttpResponse.IsSuccessStatusCode && response.HttpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // All four checks must pass; the returned value is the deserialized body,
                    // which is null when the server sent a blank result.
                    updateInfo = response.UpdateInfo;
                }
                else
                {
                    // エラーログ出力
                    WebApiUtils.WriteLogHttpRequestError(response);
                }
            }
            finally
            {
                // There is no catch, so exceptions such as a missing root URL propagate to the
                // caller after this end log.
                _logger.PrintDebugLog("GetUpdateInfo end");
            }
            return updateInfo;
        }

        /// <summary>
        /// アップデート情報取得API
        /// </summary>
        /// <returns>APIレスポンス</returns>
        private async Task<GetUpdateInfoResponse> GetUpdateInfoAsync(String rootUrl)
        {
            // A null or empty root URL throws before any configuration is read.
            if (string.IsNullOrEmpty(rootUrl))
            {
                throw new ArgumentNullException("rootUrl");
            }
            System.Net.IWebProxy proxy = null;
            var dto = AuthLib.Settings.getConfig(true);
            // Without a proxy in the config, the service is created with a null proxy.
            if (dto.Proxy != null)
            {
                proxy = dto.Proxy.CreateWebProxy();
            }
            UpdateInfoService client = new UpdateInfoService(rootUrl, proxy);
            return await client.GetUpdateInfoAsync();
        }
    }
}
