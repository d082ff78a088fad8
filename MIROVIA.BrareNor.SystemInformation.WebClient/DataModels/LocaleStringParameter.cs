using MessagePack;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// メッセージおよびライセンスの文言取得に対するリクエストパラメータ
    /// </summary>
    [MessagePackObject]
    public class LocaleStringParameter : IRequestProperties
    {
        /// <summary>
        /// クライアントバージョン
        /// バージョンは "00.00.00"。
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
        /// クライアント UUID。
        /// </summary>
        [Key("uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// セッション ID。 [1, 1e16]　
        /// </summary>
        [Key("sid")]
        public string Sid { get; set; }

    }
}
