/*
 * Fluent builder that collects optional settings for an HttpClient; each setter stores one value
 * and returns the builder so the calls chain, and Build applies only the settings that were given.
 * WebApiBase builds a fresh client for each request with a base URL, a msgpack Accept type, a
 * proxy and a timeout.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using MIROVIA.BrareNor.SystemInformation.WebClient.Enum;

namespace MIROVIA.BrareNor.SystemInformation.WebClient
{
    /// <summary>
    /// HttpClientのビルダークラス
    /// </summary>
    public class HttpClientBuilder
    {
        private string _baseUrl;
        private Enum.ContentType? _contentType;
        /// <summary>
        /// Seconds; null leaves the default timeout of HttpClient in place.
        /// </summary>
        private int? _timeout;
        private IWebProxy _proxy;

        /// <summary>
        /// URIの設定
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public HttpClientBuilder SetUrl(string url)
        {
            this._baseUrl = url;
            return this;
        }

        /// <summary>
        /// Content-Typeの設定
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public HttpClientBuilder SetContentType(Enum.ContentType contentType)
        {
            this._contentType = contentType;
            return this;
        }

        /// <summary>
        /// Timeout時間の設定
        /// </summary>
        /// <param name="second"></param>
        /// <returns></returns>
        public HttpClientBuilder SetTimeout(int second)
        {
            this._timeout = second;
            return this;
        }

        /// <summary>
        /// Proxyの設定
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        public HttpClientBuilder SetProxy(IWebProxy proxy)
        {
            this._proxy = proxy;
            return this;
        }

        /// <summary>
        /// HttpClientのインスタンス生成
        /// </summary>
        /// <returns></returns>
        public HttpClient Build()
        {
            var handler = new HttpClientHandler();
            // Without a proxy, the handler keeps its own default proxy behaviour.
            if (this._proxy != null)
            {
                handler.Proxy = this._proxy;
                handler.UseProxy = true;
            }

            var httpClient = new HttpClient(handler);

            // new Uri needs an absolute URI here, so a relative or malformed string throws
            // UriFormatException; null, empty or whitespace leaves BaseAddress unset.
            if (!string.IsNullOrWhiteSpace(this._baseUrl))
            {
                httpClient.BaseAddress = new Uri(this._baseUrl);
            }

            if (this._timeout.HasValue)
            {
                // 取得したTimeout時間を秒数として設定
                httpClient.Timeout = TimeSpan.FromSeconds(this._timeout.Value);
            }

            // The chosen type becomes the Accept header, and clearing first keeps exactly one
            // entry, for example application/msgpack for ContentType.MsgPack.
            if (this._contentType.HasValue)
            {
                var contentType = this._contentType.Value.GetName();  // 応答の Content-Type を取得

                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
            }

            // Every Build creates a new handler and client, and the caller owns their disposal.
            return httpClient;
        }
    }
}
