using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// 資産情報更新に対するレスポンスパラメータ
    /// </summary>
    public class InventoryUpdateResponse : IWebApiResponse
    {
        /// <summary>
        /// レスポンス情報
        /// </summary>
        [JsonIgnore]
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
        /// 出力項目
        /// </summary>
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}
