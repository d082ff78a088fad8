/*
 * Turns the launch arguments into a shown toast. LaunchNotifier parses them with LaunchParameters,
 * logs the parsed values and passes them to ShowNotification, which builds a
 * ToastNotificationManager with the received-message strategy.
 */
using MIROVIA.BrareNor.ClientUpdater.Notifier.Features;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Models;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier
{
    /// <summary>
    /// Notifierクラス
    /// </summary>
    internal class Notifier
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private readonly LoggingService _logger;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal Notifier()
        {
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// トースト通知を起動する
        /// </summary>
        /// <param name="args">引数リスト</param>
        internal void LaunchNotifier(string[] args)
        {
            _logger.PrintDebugLog("LaunchNotifier Start.");

            // Any failure in parsing or showing is logged here and not rethrown, so the End log is
            // written in every case.
            try
            {
                // 起動パラメータ
                var launchParams = new LaunchParameters(args);
                // This call must run before the properties are read, because they hold defaults
                // until it returns.
                launchParams.ParseCommand();
                _logger.PrintDebugLog($"Header: {launchParams.Header}, " +
                                      $"Message: {launchParams.Message}, " +
                                      $"Duration: {launchParams.Duration}, " +
                                      $"ResponseType: {launchParams.ResType}"
                                     );

                // トースト通知表示
                ShowNotification(launchParams);
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }

            _logger.PrintDebugLog("LaunchNotifier End.");
        }

        /// <summary>
        /// 通知を起動する
        /// </summary>
        /// <param name="launchParams">起動パラメータ</param>
        private void ShowNotification(LaunchParameters launchParams)
        {
            // A new manager is made for each notice, and all of them use the same tag and group.
            var toastManager = new ToastNotificationManager(new ReceiveMessageToastContentStrategy());
            toastManager.ShowToast(
                launchParams.Header, launchParams.Message, launchParams.Duration, launchParams.ResType
            );

            // This is logged only when ShowToast returned without throwing.
            _logger.PrintInfoLog("Show toast notification.");
        }
    }
}
