using System;
using System.Net;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// レスポンス情報
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// ステータスコード
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// ステータスが状態が成功されるかどうか
        /// </summary>
        public bool IsSuccessStatusCode { get; set; } = false;

        /// <summary>
        /// ステータス値の語句
        /// </summary>
        public string ReasonPhrase { get; set; } = null;

        /// <summary>
        /// リトライ失敗時の例外記録
        /// </summary>
        public Exception RetryException { get; set; } = null;

        /// <summary>
        /// 成功
        /// </summary>
        public bool IsSuccess => RetryException == null;

        /// <summary>
        /// 結果
        /// </summary>
        public string Result { get; set; }
    }
}
