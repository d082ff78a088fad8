/*
 * Sends one text line to a local named pipe as a write-only client. SendMessage runs
 * connect-and-write through the RetryHelper, so each attempt opens a fresh pipe stream, waits up
 * to ConnectTimeout for the server, writes the line and disposes everything. After the helper
 * returns, any exception it recorded is rethrown. RetryCount and RetryInterval read and write the
 * helper directly, so they can be changed between construction and the send.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Communication
{
    /// <summary>
    /// NamedPipeClientクラス
    /// </summary>
    internal class NamedPipeClient
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private readonly LoggingService _logger;

        /// <summary>
        /// リトライ制御
        /// </summary>
        private readonly RetryHelper _retryHelper;

        /// <summary>
        /// パイプ名
        /// </summary>
        private readonly string _pipeName = string.Empty;

        /// <summary>
        /// 接続タイムアウト時間
        /// </summary>
        internal int ConnectTimeout { get; set; } = 60000;

        /// <summary>
        /// リトライ回数
        /// </summary>
        internal int RetryCount
        {
            get => _retryHelper.RetryMaxCount;
            set => _retryHelper.RetryMaxCount = value;
        }

        /// <summary>
        /// リトライ間隔
        /// </summary>
        internal int RetryInterval
        {
            get => _retryHelper.RetryInterval;
            set => _retryHelper.RetryInterval = value;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="pipeName">パイプ名</param>
        internal NamedPipeClient(string pipeName) : this(null, pipeName)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logger">ロガー</param>
        /// <param name="pipeName">パイプ名</param>
        /// <exception cref="ArgumentNullException">パイプ名が空である場合</exception>
        internal NamedPipeClient(LoggingService logger, string pipeName)
        {
            // Null, empty and whitespace-only names all fail here, each with
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            _pipeName = pipeName ?? string.Empty;
            _logger = logger;
            // Only the interval is set here, to 60000; the retry count keeps the helper's starting
            // value unless RetryCount is set.
            _retryHelper = new RetryHelper
            {
                RetryInterval = 60000
            };
        }

        /// <summary>
        /// クライアント側のメッセージ送信
        /// </summary>
        /// <param name="sendMessage">送信メッセージ</param>
        /// <exception cref="Exception">リトライ時に発生した例外</exception>
        internal void SendMessage(string sendMessage)
        {
            _logger?.PrintDebugLog("Send Start");

            _retryHelper.Execute(() =>
            {
                // The server name "." is the local machine, and Impersonation lets the pipe server
                // act with this client's identity.
                using (var pipeClient = new NamedPipeClientStream(".",
                                                                  _pipeName,
                                                                  PipeDirection.Out,
                                                                  PipeOptions.Asynchronous,
                                                                  TokenImpersonationLevel.Impersonation
                                                                 )
                      )
                {
                    _logger?.PrintDebugLog("Connection Start");
                    // Connect takes milliseconds, so the default ConnectTimeout of 60000 waits one
                    // minute before it throws TimeoutException.
                    pipeClient.Connect(ConnectTimeout);
                    _logger?.PrintDebugLog("Connection successful");

                    // Disposing the writer also closes pipeClient. WriteLine ends the message with
                    // a newline, and Flush pushes it out before that close.
                    using (var writer = new StreamWriter(pipeClient))
                    {
                        writer.WriteLine(sendMessage);
                        writer.Flush();
                    }
                }
            }
                                  );

            // A recorded failure is rethrown here, so the caller gets an exception instead of the
            // Send End log.
            if (_retryHelper.LastException != null)
            {
                throw _retryHelper.LastException;
            }

            _logger?.PrintDebugLog("Send End");
        }
    }
}
