using MessagePack;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// 資産情報更新に対するリクエストパラメータ
    /// </summary>
    [MessagePackObject]
    public class InventoryUpdateParameter : IRequestProperties
    {
        /// <summary>
        /// クライアントバージョン
        /// バージョンは"00.00.00"。メジャー、マイナー、リビジョンの組み合わせ。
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
        /// システム情報
        /// </summary>
        [Key("systeminfo")]
        public byte[] SysInfoFile { get; set; }
    }
}
