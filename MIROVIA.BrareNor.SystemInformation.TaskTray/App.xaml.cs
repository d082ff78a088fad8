/*
 * Per-user tray application. At startup it names its log after the user's SID, takes a global
 * mutex so only one copy runs per user, builds the tray icon and menu, and starts a background
 * loop on a named pipe. The loop accepts one connection at a time, reads a single line and hands
 * it to HandleMessage on the UI thread, which shows a balloon or shuts down. Application_Exit
 * cancels the loop's token and removes the icon. The message list and license windows are created
 * once and reused.
 */
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Utils;
using MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Views;
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray
{
    /// <summary>
    /// タスクトレイアプリケーション。トレイアイコンとメニューを表示し、DataHub・インストーラーから
    /// 名前付きパイプ（基底パイプ名_ユーザSID）で「Toast N」（N件の新着通知）と「Exit」（終了）を受け取る。
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The icon file is loaded from the application's base directory, not the working
        /// directory.
        /// </summary>
        private const string ICON_FILE_NAME = "ic_logo.ico";

        /// <summary>
        /// Application_Exit and ReceiveAsync share this source, and cancelling it ends the pipe
        /// loop.
        /// </summary>
        private readonly CancellationTokenSource _cancelPipe = new CancellationTokenSource();
        private LoggingService _logger;
        private NotifyIcon _notifyIcon;
        private ReceiveMessageList _messageList;
        private LicenseInfo _licenseInfo;
        /// <summary>
        /// Held in a field for the whole run so the owned mutex stays referenced until the process
        /// exits.
        /// </summary>
        private Mutex _instanceMutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The SID string keys both the log file and the pipe name, so each user gets their
            // own.
            var sid = WindowsIdentity.GetCurrent().User.ToString();
            LoggingService.FileName = $"{Assembly.GetExecutingAssembly().GetName().Name}_{sid}";
            _logger = LoggingService.GetInstance();
            _logger.PrintInfoLog("Application start.");

            // ユーザーごとに 1 つだけ起動する。2 つ目はパイプを取り合わずにすぐ終了する
            var pipeName = SystemEnvironment.GetBasePipeName() + "_" + sid;
            // The mutex is owned from creation. isCreatedNew is false when a process of the same
            // user already holds the name, and the Global prefix makes the name visible across
            // sessions.
            _instanceMutex = new Mutex(true, @"Global\" + pipeName, out bool isCreatedNew);
            if (!isCreatedNew)
            {
                _logger.PrintInfoLog("Application shutdown - The process is already running.");
                // Returning before the icon and pipe exist leaves _notifyIcon null, which
                // Application_Exit checks for.
                Shutdown();
                return;
            }

            ResourceService.Current.LoadResouce();

            var menu = new ContextMenuStrip();
            // Menu clicks run on the UI thread, so the handlers open windows directly.
            menu.Items.Add(ResourceService.GetResource("TRAY_MENU_MESSAGES"), null, (s, a) => ShowMessageList());
            menu.Items.Add(ResourceService.GetResource("TRAY_MENU_LICENSE"), null, (s, a) => ShowLicenseInfo());
            menu.Items.Add(ResourceService.GetResource("TRAY_MENU_EXIT"), null, (s, a) => Shutdown());
            _notifyIcon = new NotifyIcon
            {
                Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ICON_FILE_NAME)),
                Text = AppUtils.GetProductName(),
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the icon and clicking a new-message balloon both open the message
            // list.
            _notifyIcon.DoubleClick += (s, a) => ShowMessageList();
            _notifyIcon.BalloonTipClicked += (s, a) => ShowMessageList();

            // This runs off the UI thread and is not awaited; the loop logs its own errors.
            Task.Run(() => ReceiveAsync(pipeName, _cancelPipe.Token));
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Cancelling makes a pending WaitForConnectionAsync throw OperationCanceledException,
            // which ends ReceiveAsync.
            _cancelPipe.Cancel();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            _logger?.PrintInfoLog("Application end.");
        }

        /// <summary>
        /// パイプで 1 行ずつメッセージを受け取り、UI スレッドで処理する
        /// </summary>
        private async Task ReceiveAsync(string pipeName, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh server is created on each pass with one instance allowed, so clients
                    // are served one after another. Each server is disposed after its message is
                    // handled.
                    using (var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipeServer.WaitForConnectionAsync(token).ConfigureAwait(false);
                        string message;
                        using (var reader = new StreamReader(pipeServer))
                        {
                            // Only the first line is read, and anything after it is dropped with
                            // the connection. A client that closes without writing gives null.
                            message = await reader.ReadLineAsync().ConfigureAwait(false);
                        }
                        _logger.PrintDebugLog("Receive Message = " + message);
                        // Invoke blocks until the UI thread has run HandleMessage, because the
                        // tray icon and Shutdown belong to that thread.
                        Dispatcher.Invoke(() => HandleMessage(message));
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop opens a new pipe.
                    _logger.PrintErrLog(ex);
                }
            }
        }

        private void HandleMessage(string message)
        {
            // Null becomes an empty string so parts always has an entry. "Toast 3" splits into
            // "Toast" and "3" and shows a balloon for 3; "Toast" or "Toast x" is logged as
            // unknown.
            var parts = (message ?? string.Empty).Split(' ');
            if (parts[0] == "Exit")
            {
                Shutdown();
            }
            else if (parts[0] == "Toast" && parts.Length == 2 && int.TryParse(parts[1], out int count))
            {
                // The balloon times out after 10000 ms, and its resource text is formatted with
                // the count.
                _notifyIcon.ShowBalloonTip(10000, AppUtils.GetProductName(),
                    string.Format(ResourceService.GetResource("TRAY_TOAST_NEW_MESSAGES"), count), ToolTipIcon.Info);
            }
            else
            {
                _logger.PrintWarnLog("Unknown message: " + message);
            }
        }

        private void ShowMessageList()
        {
            try
            {
                // The window is built once; later calls refresh the existing one instead of making
                // another.
                if (_messageList == null)
                {
                    _messageList = new ReceiveMessageList { DataContext = new ReceiveMessageListViewModel() };
                }
                else
                {
                    _messageList.Refresh(true);
                }
                _messageList.Show();
                _messageList.Activate();
            }
            catch (Exception ex)
            {
                // Errors while opening or refreshing are shown to the user instead of escaping the
                // menu handler.
                ExceptionMessageBox.Show(ex);
            }
        }

        private void ShowLicenseInfo()
        {
            // The window is created on first use and reused afterwards.
            if (_licenseInfo == null)
            {
                _licenseInfo = new LicenseInfo { DataContext = new LicenseViewModel() };
            }
            _licenseInfo.Show();
            _licenseInfo.Activate();
        }
    }
}
