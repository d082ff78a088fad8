using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.Windows.DataModels
{
    /// <summary>
    /// パッチ情報
    /// </summary>
    internal class PatchInfo
    {
        /// <summary>パッチID</summary>
        [JsonProperty("id")]
        public string Id { set; get; }
        /// <summary>パッチのタイトル</summary>
        [JsonProperty("title")]
        public string Title { set; get; }
        /// <summary>パッチの説明</summary>
        [JsonProperty("description")]
        public string Description { set; get; }
        /// <summary>重要度</summary>
        [JsonProperty("msrcSeverity")]
        public string MsrcSeverity { set; get; }
        /// <summary>WUApiの実行ユーザからの適用日</summary>
        [JsonProperty("installDate")]
        public string InstallDate { set; get; }
        /// <summary>管理番号</summary>
        [JsonProperty("kbNumber")]
        public string KbNumber { set; get; }
        /// <summary>サポートURL</summary>
        [JsonProperty("supportUrl")]
        public string SupportUrl { set; get; }
        /// <summary>クラウド接続によるマッチングの有無</summary>
        [JsonProperty("isOnline")]
        public bool IsOnline { set; get; }
    }
}
