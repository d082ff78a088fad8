using MIROVIA.BrareNor.ClientUpdater.Notifier.Communication;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Features;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier
{
    internal static class Program
    {
        /// <summary>
        /// ミューテックス名称
        /// </summary>
        private const string MUTEX_NAME = "brarenor.clientupdater.example";

        /// <summary>
        /// ロガー
        /// </summary>
        private static LoggingService _logger;

        /// <summary>
        /// Set when a toast activation has been handled. It stays set, so a click handled before
        /// the main thread starts waiting still ends the process.
        /// </summary>
        private static readonly ManualResetEvent _activationHandled = new ManualResetEvent(false);

        /// <summary>
        /// アプリケーションのメインエントリーポイント。
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The file name must be set before GetInstance, because the name is read when the
            // instance is made. Adding the user SID gives each user a separate log file.
            LoggingService.FileName = $"{Assembly.GetExecutingAssembly().GetName().Name}_" +
                                      $"{WindowsIdentity.GetCurrent().User}";
            _logger = LoggingService.GetInstance();

            // トースト再アクティベーション時のイベント登録 (after the logger exists, because the
            // activation can arrive on a background thread at once)
            ToastNotificationManagerCompat.OnActivated -= HandleToastActivation;
            // The handler is removed and then added, so it is never registered twice and one click
            // is never handled twice.
            ToastNotificationManagerCompat.OnActivated += HandleToastActivation;

            try
            {
                // When the user clicks a notice, the process is started again without the launch
                // key. This branch only waits for HandleToastActivation, which sets
                // _activationHandled when it is done.
                if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated())
                {
                    // サイドローディング ⇒ トーストクリック再アクティベーション
                    _logger.PrintInfoLog("Launched via toast click action.");
                    _activationHandled.WaitOne();
                }
                else
                {
                    var launchKey = AppCommonConfig.GetValue("NOTIFY_APP_LAUNCH_KEY");
                    // args[0] must equal the configured launch key. The key is not counted in the
                    // option count that LaunchParameters checks.
                    if (args.Length == 0 || !launchKey.Equals(args[0]))
                    {
                        _logger.PrintErrLog($"Application shutdown - Invalid launch key : " +
                                            $"{(args.Length == 0 ? "null" : args[0])}"
                                           );
                        return;
                    }
                    _logger.PrintInfoLog("Launched via process start.");

                    // プロセス起動 ⇒ ミューテックス
                    bool isCreatedNew;
                    // The mutex is held until the using block ends, so a second keyed start while
                    // a notice is being shown exits at once.
                    using (var mutex = new Mutex(true, MUTEX_NAME, out isCreatedNew))
                    {
                        if (!isCreatedNew)
                        {
                            _logger.PrintInfoLog("Application shutdown - The process is already running.");
                            return;
                        }

                        // 通知起動
                        var notifier = new Notifier();
                        notifier.LaunchNotifier(args);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }

            _logger.PrintInfoLog("Application shutdown.");
        }

        /// <summary>
        /// トースト通知のアクティベーション時のイベント
        /// </summary>
        /// <param name="toastArgs">トースト通知の引数</param>
        private static void HandleToastActivation(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            try
            {
                _logger.PrintDebugLog("Toast activation handled.");

                // 再アクティベートされたクリック通知を消去する
                ToastNotificationManager.RemoveNotification(Common.Constants.BULK_TAG, Common.Constants.BULK_GROUP);
                var args = ToastArguments.Parse(toastArgs.Argument);

                // 通知の応答種別が必須の場合、アップデート開始を通知する
                if (args.TryGetValue(Common.Constants.REQ_RESPONSE_KEY, out ResponseType resType)
                    && resType == ResponseType.Required
                   )
                {
                    // SendMessage can block through the connect timeout and the retries before
                    // _activationHandled is set in finally.
                    var pipeName = AppCommonConfig.GetValue("APP_PIPE_NAME");
                    var pipeClient = new NamedPipeClient(LoggingService.GetInstance(), pipeName);
                    pipeClient.SendMessage("StartUpdate");
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
            finally
            {
                _logger.PrintInfoLog("Application shutdown. (Toast activation handle)");
                // The event is set in every case, even on failure, so a process started by a click
                // never stays alive after handling it.
                _activationHandled.Set();
            }
        }
    }
}
