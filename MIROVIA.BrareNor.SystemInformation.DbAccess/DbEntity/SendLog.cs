using MIROVIA.BrareNor.SystemInformation.DbAccess;
using System;

namespace MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity
{
    /// <summary>
    /// 送信ログ
    /// </summary>
    public class SendLog
    {
        /// <summary>
        /// ID
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// セッションID
        /// </summary>
        public string Sid { get; set; }


        /// <summary>
        /// サイトID
        /// </summary>
        public int? SiteId { get; set; }

        /// <summary>
        /// 会社コード
        /// </summary>
        public string CompanyCode { get; set; }

        /// <summary>
        /// KOTユーザID
        /// </summary>
        public int? KotUserId { get; set; }

        /// <summary>
        /// KOTユーザコード
        /// </summary>
        public string KotUserCode { get; set; }

        /// <summary>
        /// イベントID
        /// </summary>
        public string Ev { get; set; }

        /// <summary>
        /// 送信日時
        /// </summary>
        public DateTime? SendDate { get; set; }

        /// <summary>
        /// ステータス区分
        /// </summary>
        public string StatusKbn { get; set; }

        /// <summary>
        /// ステータスコード
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// 理由
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// 更新日時
        /// </summary>
        public DateTime UpdateTime { get; set; }
    }
}
