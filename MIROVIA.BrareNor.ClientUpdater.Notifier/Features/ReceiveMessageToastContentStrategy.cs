/*
 * Builds the toast content for a received message: the header and body text, the response flag as
 * an argument, and the display length.
 */
using MIROVIA.BrareNor.ClientUpdater.Notifier.Common;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using Microsoft.Toolkit.Uwp.Notifications;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Features
{
    /// <summary>
    /// ReceiveMessageToastContentStrategyクラス
    /// </summary>
    internal class ReceiveMessageToastContentStrategy : IToastContentStrategy
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal ReceiveMessageToastContentStrategy()
        {
        }

        /// <summary>
        /// トースト通知用のXMLテンプレート詳細情報を作成する
        /// </summary>
        /// <returns>XMLテンプレート詳細情報</returns>
        public ToastContentBuilder CreateContent(string header,
                                                 string body,
                                                 ToastDuration duration,
                                                 ResponseType resType
                                                )
        {
            // The flag is stored under REQ_RESPONSE_KEY so the click handler can parse it back.
            // The header is added first, so it becomes the first text line.
            return new ToastContentBuilder()
                   .AddText(header)
                   .AddText(body)
                   .AddArgument(Constants.REQ_RESPONSE_KEY, resType)
                   .SetToastDuration(duration);
        }
    }
}
