/*
 * Listens on a named pipe for one-line text commands and raises ExecuteUpdateReceived when a line
 * starting with "StartUpdate" arrives. CreatePipeServerAsync starts a background loop that, for
 * each connection, builds a fresh pipe instance with an access list, waits for a client, reads one
 * line and then drops the connection and starts over. The cancellation token source made in the
 * constructor is shared by the loop and Dispose: Dispose cancels it, waits for the loop task to
 * end, then disposes it. The event runs on its own thread-pool task, so listening resumes without
 * waiting for the update work.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.ClientUpdater.Communication
{
    internal class NamedPipeReceiver : IDisposable
    {
        private readonly LoggingService _logger;
        private readonly string _pipeName;

        /// <summary>
        /// Passed to each new NamedPipeServerStream, so a change takes effect on the next instance
        /// the loop creates.
        /// </summary>
        internal int MaxNumberOfServerInstances { get; set; } = 1;

        private Task _serverTask;
        /// <summary>
        /// Cancelled by StopServer; the pending WaitForConnectionAsync then throws
        /// OperationCanceledException, which breaks the loop.
        /// </summary>
        private CancellationTokenSource _cancelServer;

        private bool _disposed = false;

        internal event EventHandler ExecuteUpdateReceived;

        internal NamedPipeReceiver()
        {
            _cancelServer = new CancellationTokenSource();
            _logger = LoggingService.GetInstance();
            _pipeName = AppCommonConfig.GetValue("APP_PIPE_NAME") ?? "";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal Task CreatePipeServerAsync()
        {
            // The returned task ends only when cancellation breaks the loop; IOException and any
            // other exception are logged, and the loop creates a new pipe.
            _serverTask = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        // Rebuilt on every pass, so each pipe instance gets the same access rules.
                        var security = CreateSecurity();
                        using (var pipeServer = new NamedPipeServerStream(
                            _pipeName,
                            PipeDirection.In,
                            MaxNumberOfServerInstances,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            4096,
                            4096,
                            security))
                        {
                            _logger.PrintDebugLog("Receive start.");
                            // Blocks until a client connects or the token is cancelled.
                            await pipeServer.WaitForConnectionAsync(_cancelServer.Token).ConfigureAwait(false);

                            //メッセージ受信ループ
                            string receiveMessage = string.Empty;
                            // Disposing the reader also closes pipeServer, so each connection
                            // delivers only its first line and any later text is dropped.
                            using (var reader = new StreamReader(pipeServer))
                            {
                                receiveMessage = await reader.ReadLineAsync();
                            }
                            _logger.PrintDebugLog("Receive Message = " + receiveMessage);

                            if (string.IsNullOrEmpty(receiveMessage))
                            {
                                _logger.PrintDebugLog("Receive Message is null or empty.");
                                // The finally block still logs and the using block still disposes
                                // the pipe before the next pass.
                                continue; 
                            }

                            // Prefix match, so "StartUpdateNow" also triggers, while any other
                            // text is logged and ignored.
                            if (receiveMessage.StartsWith("StartUpdate"))
                            {
                                _logger.PrintInfoLog("IPC:StartUpdate received.");
                                // Not awaited: exceptions thrown by handlers do not reach the
                                // catch blocks below.
                                Task.Run(() =>
                                {
                                    this.ExecuteUpdateReceived?.Invoke(this, EventArgs.Empty);
                                });
                            }
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // Logged as a disconnect; the loop then waits for the next client on a new
                        // instance.
                        _logger.PrintWarnLog("Client disconnected.");
                        _logger.PrintErrLog(ioEx);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.PrintInfoLog("IPC Operation canceled.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.PrintErrLog(ex);
                        continue;
                    }
                    finally
                    {
                        _logger.PrintDebugLog("Receive end.");
                    }
                }
            });
            return _serverTask;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                StopServer();
                if (_serverTask != null)
                {
                    try
                    {
                        // Cancellation was requested just before, so this returns once the loop
                        // observes the token.
                        _serverTask.Wait();
                    }
                    catch (AggregateException ae)
                    {
                        // Returning true for every inner exception means none is rethrown from
                        // Dispose; only non-cancellation ones are logged.
                        ae.Handle(ex =>
                        {
                            if (ex is OperationCanceledException)
                            {
                                return true;
                            }
                            _logger.PrintErrLog(ex);
                            return true;
                        });
                    }
                }
                // Disposed only after the loop task has finished, so the loop never reads a
                // disposed token source.
                _cancelServer?.Dispose();
                _cancelServer = null;
            }

            // Set even when disposing is false, so a second call returns early.
            _disposed = true;

            _logger.PrintDebugLog(GetType().Name + " disposed.");
        }

        private void StopServer()
        {
            _logger.PrintDebugLog("StopServer start.");
            _cancelServer?.Cancel();
            _logger.PrintDebugLog("StopServer end.");
        }

        private PipeSecurity CreateSecurity()
        {
            var pipeSecurity = new PipeSecurity();

            // Grants the LocalSystem account read/write, whatever the variable name suggests.
            var networkSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(networkSid,
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            var authenticatedUserSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(authenticatedUserSid,
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            var builtinAdminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(builtinAdminsSid,
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            return pipeSecurity;
        }
    }
}
