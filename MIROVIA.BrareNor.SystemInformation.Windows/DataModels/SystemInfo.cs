using System;

namespace MIROVIA.BrareNor.SystemInformation.Windows.DataModels
{
    /// <summary>
    /// システム基本情報
    /// </summary>
    internal class SystemInfo
    {
        /// <summary>windowsUUID</summary>
        [Newtonsoft.Json.JsonProperty("uuid")]
        public string Uuid { set; get; }
        /// <summary>エンドポイント名</summary>
        [Newtonsoft.Json.JsonProperty("computerName")]
        public string ComputerName { set; get; }
        /// <summary>ドメイン名</summary>
        [Newtonsoft.Json.JsonProperty("domainName")]
        public string DomainName { set; get; }
        /// <summary>エディション</summary>
        [Newtonsoft.Json.JsonProperty("edition")]
        public string Edition { set; get; }
        /// <summary>OSバージョン</summary>
        [Newtonsoft.Json.JsonProperty("displayVersion")]
        public string DisplayVersion { set; get; }
        /// <summary>ビルド</summary>
        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { set; get; }
        /// <summary>SID</summary>
        [Newtonsoft.Json.JsonProperty("sid")]
        public string Sid { set; get; }
        /// <summary>ログオンユーザ名</summary>
        [Newtonsoft.Json.JsonProperty("loginUser")]
        public string LoginUser { set; get; }
        /// <summary>最終利用ユーザー名</summary>
        [Newtonsoft.Json.JsonProperty("lastLoginUser")]
        public string LastLoginUser { set; get; }
        /// <summary>最終利用ユーザーの最終ログイン日時</summary>
        [Newtonsoft.Json.JsonProperty("lastLoginDate")]
        public string LastLoginDate { set; get; }
        /// <summary>最終パッチ適用日時</summary>
        [Newtonsoft.Json.JsonProperty("lastUpdateDate")]
        public string LastUpdateDate { set; get; }
        /// <summary>最終PC電源OFF日時</summary>
        [Newtonsoft.Json.JsonProperty("lastShutdownTime")]
        public string LastShutdownTime { set; get; }
        /// <summary>システム情報採取日時</summary>
        [Newtonsoft.Json.JsonProperty("collectionDate")]
        public string CollectionDate { set; get; }
    }
}
