/*
 * Opens a web address in the browser, ignoring further requests for three seconds: StartUp sets a
 * busy flag and starts a WinForms timer whose first tick clears the flag and disposes the timer.
 * Requests made while busy are dropped, not queued.
 */
using System;
using System.Windows.Forms;
using DeskTopTimerecorder.Utility;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    public class OpenBrowserStartUp
    {
        /// <summary>
        /// リンクを開いたかどうか
        /// </summary>
        private bool _nowOpenLink;

        /// <summary>
        /// タイマー
        /// </summary>
        private Timer _linkControlTimer; 

        /// <summary>
        /// Webブラウザ起動処理
        /// </summary>
        /// <param name="webSiteAddress">WEBサイトアドレス</param>
        public void StartUp(string webSiteAddress)
        {
            // 3秒以内に次のリンクは開かないようにする
            if (this._nowOpenLink == false)
            {
                // リンクを開いていることを表明
                this._nowOpenLink = true;
                // リンク制御タイマー起動
                this.RunLinkControlTimer();
                // Webブラウザ起動処理
                ExternalApplicationUtility.OpenBrowser(webSiteAddress);
            }
        }

        /// <summary>
        /// Webブラウザ起動前処理
        /// </summary>
        private void RunLinkControlTimer()
        {
            // リンク制御タイマー起動
            this._linkControlTimer = new Timer();
            // A WinForms timer ticks through the creating thread's message loop, so the lockout
            // only ends while that loop is running.
            this._linkControlTimer.Enabled = true;
            // The interval is in milliseconds: 3000 gives the three-second lockout.
            this._linkControlTimer.Interval = 3000;
            this._linkControlTimer.Tick += new EventHandler(this.linkControlTimer_Tick);
        }

        /// <summary>
        /// リンク制御タイマー
        /// </summary>
        /// <param name="sender">自身</param>
        /// <param name="e">イベントデータ</param>
        private void linkControlTimer_Tick(object sender, EventArgs e)
        {
            // リンクを閉じる
            this._nowOpenLink = false;

            // リンク制御タイマー破棄
            this.DisposeLinkControlTimer();
        }

        /// <summary>
        /// リンク制御タイマー破棄
        /// </summary>
        private void DisposeLinkControlTimer()
        {
            // Stopping and disposing on the first tick makes the timer one-shot; nulling the field
            // leaves room for the next StartUp to create a fresh one.
            this._linkControlTimer.Stop();
            this._linkControlTimer.Dispose();
            this._linkControlTimer = null;
        }
    }
}
