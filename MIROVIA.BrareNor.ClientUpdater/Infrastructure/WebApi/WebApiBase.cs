/*
 * Sends API requests whose responses are encrypted. The constructor fixes the base URL and
 * optional proxy; SendRequestAsync builds an HttpClient per call, posts the page id as a query
 * string inside the retry helper, decrypts the body with the given AES password, and returns
 * status, decrypted text and the helper's last exception in an HttpResponse. Subclasses such as
 * UpdateInfoService call it with their own page id and password.
 */
using MIROVIA.BrareNor.ClientUpdater.Security;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using MIROVIA.BrareNor.SystemInformation.WebClient;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using MIROVIA.BrareNor.SystemInformation.WebClient.Enum;
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi
{
    /// <summary>
    /// WebApiクライアントの基底クラス
    /// </summary>
    public class WebApiBase
    {
        #region 定数

        /// <summary>
        /// APIリクエストタイムアウト（秒）
        /// </summary>
        private const int REQUEST_TIME_OUT = 300;

        #endregion 定数

        #region 変数

        /// <summary>
        /// 基準URL
        /// </summary>
        private readonly string _baseUrl = string.Empty;

        /// <summary>
        /// プロキシ
        /// </summary>
        private readonly System.Net.IWebProxy _proxy;

        /// <summary>
        /// AES暗号化/復号化インスタンス
        /// </summary>
        private readonly AesEncryptor _aesEncryptor;

        /// <summary>
        /// Logging Service
        /// </summary>
        private readonly LoggingService _logger;

        /// <summary>
        /// RetryHelper
        /// </summary>
        private readonly RetryHelper _retryHelper = new RetryHelper();

        #endregion 変数

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="baseUrl">基準URL</param>
        public WebApiBase(string baseUrl) : this(baseUrl, null)
        {
            // 処理なし
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="baseUrl">基準URL</param>
        public WebApiBase(string baseUrl, System.Net.IWebProxy proxy)
        {
            // Only null is rejected; an empty base URL is accepted here.
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }
            this._baseUrl = baseUrl;
            this._proxy = proxy;
            this._aesEncryptor = new AesEncryptor();

            // The log file name is set to this assembly's name only if no logger exists yet, so a
            // host that created the logger first keeps its own file name.
            if (!LoggingService.IsInstanceCreated)
            {
                LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;
            }
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// ウェブAPIリクエスト送信
        /// </summary>
        /// <returns>ウェブAPIリクエストのレスポンス</returns>
        protected async Task<HttpResponse> SendRequestAsync(string pageId, String resPassword)
        {
            _logger.PrintDebugLog("SendRequestAsync start");

            HttpResponse responseObject = new HttpResponse();
            try
            {
                // クエリストリング作成
                var query = "?pid=" + pageId;

                // HTTPクライアント作成
                HttpClientBuilder builder = new HttpClientBuilder();
                // The client carries the base URL, form-URL-encoded content type, the proxy and a
                // 300-second timeout; the request adds only the query, for example
                // ?pid=/user/get_client_update_info for UpdateInfoService.
                var client = builder.SetUrl(_baseUrl)
                                .SetContentType(ContentType.FormUrlEncoded)
                                .SetProxy(this._proxy)
                                .SetTimeout(REQUEST_TIME_OUT)
                                .Build();

                // レスポンス結果
                String result = String.Empty;

                // HTTPリクエストオブジェクトを作成
                using (client)
                {
                    // Every attempt runs inside the retry helper, and the client is disposed only
                    // when the using block ends after all attempts.
                    result = await _retryHelper.ExecuteAsync<String>(async () =>
                    {
                        // A new request message is built per attempt because HttpClient refuses to
                        // send the same message instance twice.
                        var requestMessage = new HttpRequestMessage(HttpMethod.Post, query);

                        var response = await client.SendAsync(requestMessage);
                        _logger.PrintDebugLog($"SendRequestAsync send end response={response}");
                        // The status fields are overwritten on each attempt, so they describe the
                        // last response received.
                        responseObject.StatusCode = response.StatusCode;
                        responseObject.IsSuccessStatusCode = response.IsSuccessStatusCode;
                        responseObject.ReasonPhrase = response.ReasonPhrase;

                        _logger.PrintDebugLog($"response.StatusCode={response.StatusCode}");
                        _logger.PrintDebugLog($"response.IsSuccessStatusCode={response.IsSuccessStatusCode}");
                        _logger.PrintDebugLog("response.ReasonPhrase=" + response.ReasonPhrase);

                        // A non-success status returns an empty string without reading the body or
                        // throwing.
                        if (!response.IsSuccessStatusCode)
                        {
                            return string.Empty;
                        }
                        // レスポンスを取得する
                        var data = await response.Content.ReadAsByteArrayAsync();
                        // The raw bytes are decrypted with resPassword first and only then decoded
                        // as UTF-8 text.
                        var decryptData = this._aesEncryptor.DecryptResponseData(data, resPassword);
                        return Encoding.UTF8.GetString(decryptData);
                    });
                }

                // レスポンス情報
                responseObject.RetryException = _retryHelper.LastException;
                // Result holds the decrypted text, or the empty string when the status was not
                // successful; RetryException, set just above, lets callers see the helper's last
                // failure beside it.
                responseObject.Result = result;
                _logger.PrintDebugLog("SendRequestAsync end");
            }
            catch
            {
                // Exceptions are rethrown unchanged and reach GetUpdateInfoClient, which does not
                // catch them either.
                throw;
            }
            return responseObject;
        }
    }
}
