/*
 * Entity for an information message tied to a site, a user and a SID. Only Hidden, IsNew and
 * IsSelected have backing fields and raise PropertyChanged through SetField, so a bound list row
 * updates when those change. Assigning any other property notifies nobody. OldHidden changes only
 * when it is assigned and is not kept in step with Hidden here.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity
{
    /// <summary>
    /// お知らせメッセージ（一覧画面に表示するため、画面で変わる項目は変更を通知する）
    /// </summary>
    public class InfoMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// These backing fields are written only through SetField, so every real change raises the
        /// event.
        /// </summary>
        private bool _hidden;
        private bool _isNew;
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>ID</summary>
        public long Id { get; set; }

        /// <summary>メッセージID</summary>
        public long MessageId { get; set; }

        /// <summary>サイトID</summary>
        public int SiteId { get; set; }

        /// <summary>ユーザのSID</summary>
        public string Sid { get; set; }

        /// <summary>ユーザID</summary>
        public int UserId { get; set; }

        /// <summary>タイトル</summary>
        public string Title { get; set; }

        /// <summary>本文</summary>
        public string Body { get; set; }

        /// <summary>配信開始日時</summary>
        public DateTime? StartDate { get; set; }

        /// <summary>配信終了日時</summary>
        public DateTime? EndDate { get; set; }

        /// <summary>非表示</summary>
        public bool Hidden { get => _hidden; set => SetField(ref _hidden, value); }

        /// <summary>読み込み時の非表示フラグ</summary>
        public bool OldHidden { get; set; }

        /// <summary>新着（未読）</summary>
        public bool IsNew { get => _isNew; set => SetField(ref _isNew, value); }

        /// <summary>削除扱い</summary>
        public bool IsDeleted { get; set; }

        /// <summary>一覧で選択中</summary>
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

        /// <summary>受信日時</summary>
        public DateTime ReceiveDate { get; set; }

        /// <summary>更新日時</summary>
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so IsNew's setter raises
        /// PropertyChanged for "IsNew" without a string literal.
        /// </summary>
        private void SetField(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            // No event is raised when the value is unchanged. For example, setting Hidden from
            // false to true twice notifies once.
            if (field == value) { return; }
            field = value;
            // The null-conditional call skips raising when no one is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
