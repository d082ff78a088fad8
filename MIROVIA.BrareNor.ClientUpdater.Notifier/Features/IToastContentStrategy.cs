using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using Microsoft.Toolkit.Uwp.Notifications;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Features
{
    /// <summary>
    /// IToastContentStrategyインターフェース
    /// </summary>
    internal interface IToastContentStrategy
    {
        /// <summary>
        /// トースト通知用のXMLテンプレート詳細情報を作成する
        /// </summary>
        /// <returns>XMLテンプレート詳細情報</returns>
        ToastContentBuilder CreateContent(string header,
                                          string body,
                                          ToastDuration duration,
                                          ResponseType resType
                                         );
    }
}
