using System.Collections.Generic;
using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.Windows.DataModels
{
    /// <summary>
    /// パッチ情報（構造体）
    /// </summary>
    internal class PatchData
    {
        /// <summary>適用済みパッチ情報</summary>
        [JsonProperty("patch")]
        public List<PatchInfo> Patches { set; get; }
        /// <summary>未適用パッチ情報</summary>
        [JsonProperty("unPatch")]
        public List<PatchInfo> UnPatches { set; get; }
        /// <summary>適用済みパッチ情報(WMIを使って環境から取得したもの)</summary>
        [JsonProperty("wmiPatch")]
        public List<PatchInfo> WmiPatches { set; get; }
    }
}
