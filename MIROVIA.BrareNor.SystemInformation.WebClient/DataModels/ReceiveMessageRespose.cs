using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// メッセージ取得に対するレスポンスパラメータ
    /// </summary>
    public class ReceiveMessageRespose : IWebApiResponse
    {
        /// <summary>
        /// レスポンス情報
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public HttpResponse HttpResponse { get; set; }

        /// <summary>
        /// ステータスコード
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// 結果
        /// </summary>
        [JsonProperty("errmsg")]
        public string ErrMsg { get; set; }

        /// <summary>
        /// 結果リスト
        /// </summary>
        [JsonProperty("result")]
        public ReceiveMessageResult Result { get; set; }
    }
}
