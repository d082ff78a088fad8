namespace MIROVIA.BrareNor.SystemInformation.Windows.DataModels
{
    /// <summary>
    /// インベントリ情報
    /// </summary>
    internal class InventoryInfo
    {
        /// <summary>システム基本情報</summary>
        [Newtonsoft.Json.JsonProperty("systemInfo")]
        public SystemInfo SystemInfo { set; get; }
        /// <summary>ソフトウェア情報</summary>
        [Newtonsoft.Json.JsonProperty("software")]
        public SoftwareData SoftwareInfos { set; get; }
        /// <summary>パッチ情報</summary>
        [Newtonsoft.Json.JsonProperty("patchData")]
        public PatchData PatchData { set; get; }
    }
}
