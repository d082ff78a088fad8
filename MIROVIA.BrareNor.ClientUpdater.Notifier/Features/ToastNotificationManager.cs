/*
 * Shows and removes toasts through the compatibility layer of the notifications toolkit. ShowToast
 * asks the strategy for content, turns it into XML and shows it with a fixed tag and group. The
 * static RemoveNotification clears history entries by tag and group, so a caller that passes the
 * same constants removes the toast shown here.
 */
using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using Windows.UI.Notifications;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Features
{
    /// <summary>
    /// ToastNotificationManagerクラス
    /// </summary>
    internal class ToastNotificationManager
    {
        /// <summary>
        /// トースト通知用のXMLテンプレート詳細を作成する
        /// </summary>
        private readonly IToastContentStrategy _strategy;

        /// <summary>
        /// グループ名
        /// </summary>
        private readonly string _group;

        /// <summary>
        /// タグ
        /// </summary>
        private readonly string _tag;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="strategy">トースト通知用のXMLテンプレート詳細を作成する</param>
        internal ToastNotificationManager(IToastContentStrategy strategy)
        {
            if (strategy == null)
            {
                throw new ArgumentNullException(nameof(strategy));
            }

            _strategy = strategy;
            // Every toast from this class shares one tag and group, so showing a new one replaces
            // an earlier one that is still listed.
            _group = Common.Constants.BULK_GROUP;
            _tag = Common.Constants.BULK_TAG;
        }

        /// <summary>
        /// トースト通知を表示する
        /// </summary>
        /// <param name="body">通知メッセージ</param>
        /// <param name="duration">通知表示時間</param>
        /// <param name="resType">通知の応答種別</param>
        /// <param name="header">通知見出し</param>
        internal void ShowToast(string header, string body, ToastDuration duration, ResponseType resType)
        {
            var content = _strategy.CreateContent(header, body, duration, resType);
            // The builder becomes a ToastContent and then the XML document that ToastNotification
            // needs.
            var doc = content.GetToastContent().GetXml();

            var toast = new ToastNotification(doc)
            {
                Tag = _tag,
                Group = _group
            };

            var toastNotifier = ToastNotificationManagerCompat.CreateToastNotifier();
            toastNotifier.Show(toast);
        }

        /// <summary>
        /// トースト通知を消去する
        /// </summary>
        /// <param name="tag">タグ</param>
        /// <param name="group">グループ</param>
        internal static void RemoveNotification(string tag, string group)
        {
            // This method is static, so it needs no strategy or instance.
            ToastNotificationManagerCompat.History.Remove(tag, group);
        }
    }
}
