using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// デバイスチェックおよび登録の結果
    /// </summary>
    public class TargetCheckAndRegistrationResult
    {
        /// <summary>
        /// システム情報取得可否フラグ
        /// </summary>
        [JsonProperty("allow_pc_info")]
        public bool AllowPCInfo { get; set; }
    }
}
