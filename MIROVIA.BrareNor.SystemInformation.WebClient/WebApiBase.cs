/*
 * Shared transport for the service classes. Each request parameter is serialized with MessagePack,
 * encrypted with AES and POSTed to the base URL, with its page id as the pid query value. The
 * response is decrypted and deserialized back into a string of JSON text. Sending runs inside a
 * RetryHelper owned by the instance, which also supplies the attempt count written into QueryCount
 * and the last exception recorded on the returned HttpResponse. Each call builds and disposes its
 * own HttpClient.
 */
using MIROVIA.BrareNor.SystemInformation.WebClient.Enum;
using MIROVIA.BrareNor.SystemInformation.WebClient.Secutiry;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using MessagePack;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;

namespace MIROVIA.BrareNor.SystemInformation.WebClient
{
    /// <summary>
    /// Web API クライアントの基本機能を表すクラスです。
    /// </summary>
    public class WebApiBase
    {
        #region fields

        /// <summary>ベースとなるURL</summary>
        private string _baseUrl = string.Empty;

        /// <summary>プロキシ</summary>
        private IWebProxy _proxy = null;

        /// <summary>AES暗号化ユーティリティ</summary>
        private AesEncryptor _aesEncryptor = null;

        /// <summary>ロガー</summary>
        private LoggingService _logger;

        /// <summary>
        /// リトライロジック。リトライ回数、スリープ時間、
        /// </summary>
        private RetryHelper _retryHelper = new RetryHelper();
        #endregion

        #region public const

        /// <summary>
        /// リクエストのタイムアウト時間(秒)
        /// </summary>
        /// <remarks>
        /// タイムアウトが先に発生し、リトライにならない設定とする
        /// </remarks>
        private const int REQUEST_TIME_OUT = 300;

        #endregion

        #region Constructors

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        public WebApiBase(String baseUrl) : this(baseUrl, null)
        {
        }

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        /// <param name="proxy">プロキシ</param>
        public WebApiBase(String baseUrl, IWebProxy proxy)
        {
            // Only null is rejected; an empty URL passes here, but HttpClientBuilder then leaves
            // BaseAddress unset.
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            _baseUrl = baseUrl;
            _proxy = proxy;
            _aesEncryptor = new AesEncryptor();

            // FileName is set only while no LoggingService instance exists, naming the log after
            // the assembly of this library.
            if (!LoggingService.IsInstanceCreated)
            {
                LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;
            }
            _logger = LoggingService.GetInstance();
        }

        #endregion

        #region Protect functions

        /// <summary>
        /// 指定されたパラメータを送信し、その結果を返します。
        /// </summary>
        /// <typeparam name="T">リクエストパラメータのオブジェクトタイプ</typeparam>
        /// <param name="param">リクエストパラメータのリファレンス</param>
        /// <param name="pageId">ページネーションID</param>
        /// <returns>HttpResponse</returns>
        /// <remarks>
        /// URLの構造が "/web_api/v1/login?pid=pagination_id "なので、ベースとなるURLは "http://host/web_api/v1 "となる。
        /// 引数のpageIdには、この出力に続く文字列："login?pid=pagination_id "となる。
        /// </remarks>
        protected async Task<HttpResponse> SendRequestAsync<T>(T param, string pageId)
            where T : class, IRequestProperties, new()
        {
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }

            _logger.PrintDebugLog("SendRequestAsync start");

            // This object is created outside the retry lambda and overwritten on each attempt, so
            // it ends up with the status, success flag and reason phrase of the last attempt.
            var responseObject = new HttpResponse();
            try
            {
                var builder = new HttpClientBuilder()
                    .SetUrl(_baseUrl)
                    .SetContentType(ContentType.MsgPack)
                    .SetProxy(_proxy)
                    .SetTimeout(REQUEST_TIME_OUT);
                var result = string.Empty;

                // A new client for each call, with a 300-second timeout and a msgpack Accept
                // header, disposed once the retries finish.
                using (var httpClient = builder.Build())
                {
                    // Everything inside is rebuilt on each attempt: HttpClient refuses to send the
                    // same HttpRequestMessage twice, and QueryCount changes, so a
                    // CurrentRetryCount of 2 sends qc 3.
                    result = await _retryHelper.ExecuteAsync<string>(async () =>
                    {
                        // リトライ回数をカウントアップする。
                        param.QueryCount = _retryHelper.CurrentRetryCount + 1;

                        // クエリパラメータ形式で"pid"を指定した実際のリクエストURLを生成する
                        var message = new HttpRequestMessage(HttpMethod.Post, $"?pid={pageId}");
                        byte[] serialized = MessagePackSerializer.Serialize(param);
                        // Encryption follows serialization, so the body is a 16-byte IV followed
                        // by the AES ciphertext of the MessagePack bytes.
                        serialized = _aesEncryptor.EncryptRequestData(serialized);
                        var content = new ByteArrayContent(serialized);
                        // The body is labelled with the same msgpack type that the Accept header
                        // uses.
                        content.Headers.ContentType = new MediaTypeHeaderValue(ContentType.MsgPack.GetName());
                        message.Content = content;

                        _logger.PrintDebugLog($"SendRequestAsync send start queryCount={param.QueryCount}");
                        HttpResponseMessage response = await httpClient.SendAsync(message);
                        _logger.PrintDebugLog($"SendRequestAsync send end response={response}");

                        responseObject.StatusCode = response.StatusCode;
                        responseObject.IsSuccessStatusCode = response.IsSuccessStatusCode;
                        responseObject.ReasonPhrase = response.ReasonPhrase;
                        _logger.PrintDebugLog($"response.StatusCode={response.StatusCode}");
                        _logger.PrintDebugLog($"response.IsSuccessStatusCode={response.IsSuccessStatusCode}");
                        _logger.PrintDebugLog($"response.ReasonPhrase={response.ReasonPhrase}");
                        // A non-success status returns empty text instead of throwing, and the
                        // services then skip JSON parsing.
                        if (!response.IsSuccessStatusCode)
                        {
                            return string.Empty;
                        }

                        var decrypted = _aesEncryptor.DecryptResponseData
                                (await response.Content.ReadAsByteArrayAsync());
                        // The decrypted bytes hold one MessagePack string: the JSON text that the
                        // services parse with Newtonsoft.
                        return MessagePackSerializer.Deserialize<string>(decrypted);
                    });
                }

                // HttpResponse.IsSuccess is true exactly when this is null, regardless of
                // IsSuccessStatusCode.
                responseObject.RetryException = _retryHelper.LastException;
                responseObject.Result = result;
                _logger.PrintDebugLog($"SendRequestAsync end");
            }
            catch
            {
                throw;
            }

            return responseObject;
        }
        #endregion
    }
}
