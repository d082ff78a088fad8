/*
 * Sends one line of text to a named pipe on the local machine, whose name is the base pipe name
 * plus "_" plus a uid. Each send opens a fresh client connection, writes the message followed by a
 * newline, and closes it. Both the blocking and the async send run their work through one shared
 * RetryHelper, whose retry count and interval are exposed as properties. After the helper returns,
 * any exception it recorded is rethrown to the caller. The logger is optional, and every log call
 * is skipped when it is null.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;

namespace MIROVIA.BrareNor.SystemInformation.Common.Communication
{
    public class NamedPipeClient
    {
        /// <summary>
        /// Optional; every debug log call in this class is guarded, so null just silences logging.
        /// </summary>
        Logger.LoggingService _logger = null;
        public int RetryCount { get { return _retryHelper.RetryMaxCount; } set { _retryHelper.RetryMaxCount = value; } }
        public int RetryInterval { get { return _retryHelper.RetryInterval; } set { _retryHelper.RetryInterval = value; } }

        private string _pipeName = string.Empty;

        /// <summary>
        /// Milliseconds allowed for each connect attempt; the default is 60 * 1000 = 60000 ms.
        /// </summary>
        public int ConnectTimeout { get; set; } = (60 * 1000);

        /// <summary>
        /// Created in the constructor and shared by both send methods; its LastException is checked
        /// after each run.
        /// </summary>
        RetryHelper _retryHelper = null;

        public NamedPipeClient(string uid)
            : this(null, uid)
        {
        }


        public NamedPipeClient(Logger.LoggingService logger, string uid)
        {
            // A null, empty or whitespace-only uid is rejected, so the pipe name always ends in a
            // non-blank suffix.
            if (string.IsNullOrWhiteSpace(uid)) {
                throw new System.ArgumentNullException("uid");
            }

            // pipenameはmdm_filter(edr_app)と合わせる必要がある
            _pipeName = SystemEnvironment.GetBasePipeName() + "_" + uid;
            _logger = logger;
            _retryHelper = new MIROVIA.BrareNor.SystemInformation.Common.Utils.RetryHelper();
            // Overrides the helper's own default with 60 * 1000 = 60000; callers can change it
            // later through RetryInterval.
            _retryHelper.RetryInterval = (60 * 1000); // default
        }

        public void SendMessage(string sendMessage)
        {
            if (_logger != null) { _logger.PrintDebugLog("Send Start"); }

            _retryHelper.Execute(() => {
                // "." targets the local machine, the stream is write-only, and Impersonation lets
                // the server act under this client's identity.
                using (var pipeClient =
                    new NamedPipeClientStream(".", _pipeName,
                    PipeDirection.Out, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation)) {
                    if (_logger != null) { _logger.PrintDebugLog("Connection Start"); }

                    // Throws TimeoutException if no server accepts within ConnectTimeout, and the
                    // exception goes to the retry helper.
                    pipeClient.Connect(ConnectTimeout);

                    if (_logger != null) { _logger.PrintDebugLog("Connection successful"); }

                    // Flush pushes the buffered line into the pipe before disposal closes the
                    // writer and the stream under it.
                    using (var writer = new StreamWriter(pipeClient)) {
                        writer.WriteLine(sendMessage);
                        writer.Flush();
                    }
                }
            });

            // Rethrows what the helper recorded, so "Send End" is logged only when no exception
            // was kept.
            if (_retryHelper.LastException != null ) {
                throw _retryHelper.LastException;
            }

            if (_logger != null ) { _logger.PrintDebugLog("Send End"); }
        }

        /// <summary>
        /// Same flow as SendMessage, but it awaits ConnectAsync and WriteLineAsync inside the
        /// helper's ExecuteAsync.
        /// </summary>
        public async Task SendMessageAsync(string sendMessage)
        {
            if (_logger != null) { _logger.PrintDebugLog("Send Start"); }

            await _retryHelper.ExecuteAsync(async () => {
                using (var pipeClient =
                    new NamedPipeClientStream(".", _pipeName,
                    PipeDirection.Out, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation)) {
                    if (_logger != null) { _logger.PrintDebugLog("Connection Start"); }

                    await pipeClient.ConnectAsync(ConnectTimeout);

                    if (_logger != null) { _logger.PrintDebugLog("Connection Successful"); }

                    using (var writer = new StreamWriter(pipeClient)) {
                        await writer.WriteLineAsync(sendMessage);
                        writer.Flush();
                    }
                }
            });

            if (_retryHelper.LastException != null) {
                throw _retryHelper.LastException;
            }

            if (_logger != null) { _logger.PrintDebugLog("Send End"); }
        }
    }
}
