/*
 * Hands startup to MultiInstanceBlocker.Start with a fixed mutex name, and the lambda sets the
 * security protocol, loads settings and opens the main form. If settings fail to load, by a false
 * result or an exception, it shows message 00001 and ends without a window.
 */
using DeskTopTimerecorder.Control;
using DeskTopTimerecorder.Log;
using DeskTopTimerecorder.Utility;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace AuthMgr
{
    /// <summary>
    /// アプリケーションのメインエントリ ポイントです。
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 多重起動防止の MUTEX 名。
        /// </summary>
        private const string MUTEX_NAME = "authmgr.example";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // 多重起動防止
            MultiInstanceBlocker.Start(MUTEX_NAME, () =>
            {
                // セキュリティプロトコルの設定
                ServicePointManager.SecurityProtocol = NetworkController.SecurityProtocolType;

                // 設定ファイル読込
                try
                {
                    // A false result and a thrown exception end the same way, but only the
                    // exception is logged.
                    if (!AuthLib.Settings.InitSettings())
                    {
                        // The title is the executable name without extension, e.g.
                        // C:\app\AuthMgr.exe gives AuthMgr.
                        MessageBox.Show(
                            Common.GetMessage("00001"),
                            Path.GetFileNameWithoutExtension(Path.GetFileName(Application.ExecutablePath))
                            );
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Logged before the message box, since the user sees only the generic message.
                    ErrorLogger.WriteErrorLog(ex);

                    MessageBox.Show(
                        Common.GetMessage("00001"),
                        Path.GetFileNameWithoutExtension(Path.GetFileName(Application.ExecutablePath))
                        );
                    return;
                }

                // Both rendering settings must be applied before the first window is created, so
                // they come just before frmMain.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);
                // Blocks until the main form closes, which ends the program.
                Application.Run(new frmMain());
            });
        }
    }
}
