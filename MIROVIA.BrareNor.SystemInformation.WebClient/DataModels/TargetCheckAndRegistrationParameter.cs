using MessagePack;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// デバイスチェックおよび登録に対するリクエストパラメータ
    /// </summary>
    [MessagePackObject]
    public class TargetCheckAndRegistrationParameter : IRequestProperties
    {
        /// <summary>
        /// クライアントバージョン
        /// バージョンは"00.00.00"。
        /// メジャー、マイナー、リビジョンの組み合わせ。
        /// [1,   9999]
        /// </summary>
        [Key("cv")]
        public string ClientVersion { get; set; }

        /// <summary>
        /// Query の回数
        /// </summary>
        [Key("qc")]
        public int QueryCount { get; set; }

        /// <summary>
        /// ユーザ ID。 [1, 2e9]　
        /// </summary>
        [Key("userid")]
        public int UserId { get; set; }

        /// <summary>
        /// OSバージョン情報
        /// </summary>
        [Key("osver")]
        public string OSVersion { get; set; }

        /// <summary>
        /// クライアントのアセンブリのバージョン
        /// </summary>
        [Key("cliv")]
        public string ClientAssemblyVersion { get; set; }

        /// <summary>
        /// ベース情報
        /// </summary>
        [Key("systeminfo")]
        public byte[] BaseInfoFile { get; set; }
    }
}
