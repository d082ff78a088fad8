using MIROVIA.BrareNor.SystemInformation.DbAccess;
using System;

namespace MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity
{
    /// <summary>
    /// 最後にログオンしたユーザ情報クラス
    /// </summary>
    public class LastLogonInfo
    {
        /// <summary>
        /// ドメイン名
        /// </summary>
        public string DomainName { get; set; }

        /// <summary>
        /// ユーザ名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// ワークステーション名
        /// </summary>
        public string WorkStationName { get; set; }

        /// <summary>
        /// ログオンタイプ
        /// </summary>
        public string LogonType { get; set; }

        /// <summary>
        /// 最終ログオン時間
        /// </summary>
        public DateTime? LastLogonTime { get; set; }
    }
}
