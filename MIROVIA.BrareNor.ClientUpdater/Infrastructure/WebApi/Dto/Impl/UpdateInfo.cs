using Newtonsoft.Json;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto.Impl
{
    /// <summary>
    /// アップデート情報
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// 最新版バージョン
        /// </summary>
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        /// <summary>
        /// インストーラURL
        /// </summary>
        [JsonProperty("installer_url")]
        public string InstallerUrl { get; set; }

        /// <summary>
        /// ハッシュ値
        /// </summary>
        [JsonProperty("hash_value")]
        public string HashValue { get; set; }

        /// <summary>
        /// 通知間隔（日）
        /// </summary>
        [JsonProperty("notify_interval_days")]
        public int? NotifyIntervalDays { get; set; }
    }
}
