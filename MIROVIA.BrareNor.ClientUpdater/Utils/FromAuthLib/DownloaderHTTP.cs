/*
 * Turns WebClient's asynchronous file download into a blocking call. Download resets the
 * per-transfer state. FileTransfer starts DownloadFileAsync and waits on a ManualResetEvent until
 * the completion handler sets it. The handler either records success or deletes the partial file.
 * All of this state lives in instance fields, so an instance holds the state of one transfer at a
 * time.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace MIROVIA.BrareNor.ClientUpdater.Utils.FromAuthLib
{
    internal class DownloaderHTTP
    {
        /// <summary>
        /// Created in Download and set by the completion handler. FileTransfer calls Reset on it,
        /// so calling FileTransfer before Download throws outside its try.
        /// </summary>
        System.Threading.ManualResetEvent _fileEvent;
        WebClient _webClient;
        /// <summary>
        /// Only the completion handler's success branch sets this to true; FileTransfer returns it.
        /// </summary>
        bool _isSuccess;
        string _downloadFile;

        /// <summary>
        /// Resets the event, the success flag and the target path used for cleanup, then runs the
        /// transfer.
        /// </summary>
        public bool Download(string srcFilePath, IWebProxy webProxy, string destFilePath)
        {
            this._fileEvent = new ManualResetEvent(false);
            this._isSuccess = false;
            this._downloadFile = destFilePath;

            return FileTransfer(srcFilePath, webProxy, destFilePath);
        }

        /// <summary>
        /// HTTPプロトコルでファイルをダウンロードする
        /// </summary>
        /// <param name="srcFilePath">転送元ファイルパス</param>
        /// <param name="webProxy">プロキシ</param>
        /// <param name="destFilePath">転送先ファイルパス</param>
        /// <returns>true:成功 false:失敗</returns>
        public bool FileTransfer(string srcFilePath, IWebProxy webProxy, string destFilePath)
        {
            this._fileEvent.Reset();
            try
            {
                // An invalid or relative URI string throws here. The error is logged, and the
                // method returns false because _isSuccess is still false.
                Uri srcFileUri = new Uri(srcFilePath);
                _webClient = new WebClient();
                _webClient.Proxy = webProxy;
                _webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_OnTransferEnd);
                _webClient.DownloadFileAsync(srcFileUri, destFilePath);
                // This waits with no timeout until WebClient_OnTransferEnd sets the event.
                _fileEvent.WaitOne();
            }
            catch (Exception e)
            {
                LoggingService.GetInstance().PrintErrLog(e);
            }
            finally
            {
                // If an exception happened while the client was still busy, the download is
                // cancelled before the client is disposed.
                if (_webClient != null)
                {
                    if (_webClient.IsBusy)
                    {
                        _webClient.CancelAsync();
                    }
                    _webClient.Dispose();
                    _webClient = null;
                }
            }
            return _isSuccess;
        }

        /// <summary>
        /// ファイル転送処理終了時のイベント
        /// </summary>
        /// <param name="sender">WebClientクラス</param>
        /// <param name="e">WebClientの戻り値</param>
        private void WebClient_OnTransferEnd(object sender, AsyncCompletedEventArgs e)
        {
            //転送の失敗
            if (e.Error != null)
            {
                //エラー内容をログに出力
                LoggingService.GetInstance().PrintErrLog(e.Error);

                //＊＊＊SV_2012-0048対応 ダウンロード失敗の場合ファイルを削除＊＊＊
                RemoveDownloadFile();

                // The event is set after the file is removed, so a retry that follows the return
                // of FileTransfer finds no deletion still running.
                if (_fileEvent != null)
                {
                    _fileEvent.Set();
                }
            }
            //転送の成功
            else
            {
                //転送成功フラグをセット
                this._isSuccess = true;

                // _isSuccess is set before the event, so FileTransfer reads true once WaitOne
                // returns.
                if (_fileEvent != null)
                {
                    _fileEvent.Set();
                }
            }
        }

        /// <summary>
        /// ダウンロード対象のファイルを削除する
        /// </summary>
        private void RemoveDownloadFile()
        {
            // Failures to delete are logged and swallowed, so the error branch still reaches the
            // Set call and FileTransfer does not wait forever.
            try
            {
                if (File.Exists(this._downloadFile))
                {
                    File.Delete(this._downloadFile);
                }
            }
            catch (Exception e)
            {
                LoggingService.GetInstance().PrintErrLog(e);
            }
        }
    }
}
