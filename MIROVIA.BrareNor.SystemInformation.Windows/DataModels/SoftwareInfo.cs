using System.Collections.Generic;
using Newtonsoft.Json;

namespace MIROVIA.BrareNor.SystemInformation.Windows.DataModels
{
    /// <summary>
    /// ソフトウェア情報
    /// </summary>
    internal class SoftwareInfo
    {
        /// <summary>ソフトウェア名</summary>
        [JsonProperty("name")]
        public string Name { set; get; }
        /// <summary>OSタイプ (Win, Mac)</summary>
        [JsonProperty("osType")]
        public string OSType { set; get; }
        /// <summary>発行元</summary>
        [JsonProperty("publisher")]
        public string Publisher { set; get; }
        /// <summary>表示バージョン</summary>
        [JsonProperty("displayVersion")]
        public string DisplayVersion { set; get; }
        /// <summary>インストール日</summary>
        [JsonProperty("installDate")]
        public string InstallDate { set; get; }
        /// <summary>
        /// インストール元（.msiのファイル名）
        /// </summary>
        [JsonIgnore()]
        public string InstallSource { set; get; }
        /// <summary>インストール場所</summary>
        [JsonIgnore()]
        public string InstallLocation { set; get; }
        /// <summary>レジストリキーパス</summary>
        [JsonIgnore()]
        public string RegKeyPath { set; get; }
        /// <summary>アンインストール文字列 パスが取れないときの保険</summary>
        [JsonIgnore()]
        public string UnInstallString { set; get; }
    }

    /// <summary>
    /// ソフトウェア情報(構造体)
    /// </summary>
    internal class SoftwareData
    {
        /// <summary>ソフトウェア情報(マシン全体)</summary>
        [JsonProperty("allUsers")]
        internal List<SoftwareInfo> AllUsers { set; get; }
        /// <summary>ソフトウェア情報(カレントユーザ情報)</summary>
        [JsonProperty("currentUser")]
        internal List<SoftwareInfo> CurrentUser { set; get; }
    }
}
