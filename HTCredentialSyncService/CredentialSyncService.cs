/*
 * Runs a timer-driven job that, when online and configured, first sends pending authentication
 * logs through AuthLogSync and then synchronizes each local user's authentication data. The timer
 * fires five minutes after Start and every two hours after that. Each callback holds objProc, so
 * passes never overlap and Stop waits for a running pass. serviceSyncCredential walks the user
 * folders and folds every failure into one SyncStatus. LifeCheck and CheckConnectStatus decide
 * from a response dictionary whether a failure counts as a network error.
 */
using AuthMgr.Entity.Dto;
using DeskTopTimerecorder.Log;
using DeskTopTimerecorder.Utility;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using static DeskTopTimerecorder.Control.NetworkController;

namespace HTCredentialSyncService
{
    /// <summary>
    /// 認証データ同期サービス
    /// </summary>
    internal class CredentialSyncService
    {
        //ログ出力
        public static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private Timer _timer = null;
        /// <summary>
        /// Error log folder passed to every ErrorLogger call, including those made in AuthLogSync.
        /// </summary>
        public static string FOLDER_ERROR_LOG = "ErrorLog";
        private object objProc = new object();

        //ネットワークファイルにあるデータを取得する用タイプ
        private const string typeAuth = "auth";
        private const string connection = "connection";

        //定数
        private const int FIRST_TICK = 300000; //5分
        private const int PERIOD_TICK = 7200000; //2時間
        /// <summary>
        /// Created once with the service, so its file paths are fixed and its resend list is reused
        /// across runs.
        /// </summary>
        AuthLogSync authLog = new AuthLogSync();

        enum SyncStatus
        {
            OK,
            NG,
            NETWORK_ERROR
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CredentialSyncService()
        {
        }

        /// <summary>
        /// 同期サービス
        /// </summary>
        /// <param name="state">タイマーで渡される値</param>
        private void timerCallback(object state)
        {
            // A System.Threading.Timer can start a callback on another thread while the previous
            // one is still running; the lock makes it wait instead.
            lock (objProc)
            {
                try
                {
                    //オフラインの場合は、同期をスキップする
                    if (!DeskTopTimerecorder.Control.NetworkController.IsOnLine())
                    {
                        _logger.Info("CredentialSyncService sync Offline.");
                        return;
                    }

                    // 設定ファイル読込。
                    if (!AuthLib.Settings.InitSettings())
                    {
                        ErrorLogger.WriteErrorLog("Failed to load configuration files.", FOLDER_ERROR_LOG);
                        return;
                    }
                    
                    _logger.Info("CredentialSyncService begin authlog sync.");
                    
                    // The return value is not checked, so credential sync below runs even when log
                    // sync fails.
                    authLog.StartSync();
                    _logger.Info("CredentialSyncService end authlog sync.");

                    SyncStatus retVal = this.serviceSyncCredential();
                    if (retVal == SyncStatus.NETWORK_ERROR)
                    {
                        _logger.Info("CredentialSyncService Network Error.");
                    }
                    else if (retVal == SyncStatus.NG)
                    {
                        _logger.Info("CredentialSyncService sync NG.");
                    }
                    else
                    {
                        _logger.Info("CredentialSyncService sync OK.");
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                }
            }
        }

        /// <summary>
        /// 認証データ同期
        /// </summary>
        /// <returns>処理結果</returns>
        private SyncStatus serviceSyncCredential()
        {
            // retVal starts at OK and is only ever set to a failure status, so it reports the last
            // failing folder; a later success does not reset it.
            var retVal = SyncStatus.OK;
            Dictionary<string, string> response = null;

            _logger.Info("CredentialSyncService begin sync.");
            
            try
            {
                // ローカルユーザフォルダ取る。
                foreach (string folder in Directory.EnumerateDirectories(CommonUtility.FOLDER_AUTH_DATA_PATH, @"usr", SearchOption.AllDirectories))
                {
                    try
                    {
                        // EnumerateDirectories matches folders named usr at any depth, and each
                        // one is read for a file also named usr holding the user's XML data.
                        string filePath = Path.Combine(folder, @"usr");
                        // DTO取得。
                        AuthMgr.Entity.Dto.UserDTO uDto = CommonUtility.MakeDTOInstanceFromXMLDataFile<UserDTO>(filePath);
                        if (uDto != null)
                        {
                            // 対象。
                            // センターID(固定0)(ネットワークドライブ)。
                            string authDataFolder = Path.GetFileName(Path.GetDirectoryName(folder));

                            if (!AuthLib.AuthSynchronize.Synchronize(0, authDataFolder, () =>
                            {
                                // 送信データ。
                                if (!CommonUtility.SyncAllAuthData(uDto, folder, FOLDER_ERROR_LOG, out response))
                                {
                                    // A failure whose response fails LifeCheck (for example status
                                    // 503) is NETWORK_ERROR; a failure with no response, or with a
                                    // response that passes, is NG.
                                    if ((response != null) && (!this.LifeCheck(response)))
                                    {
                                        writeLog("SyncAllAuthData LifeCheck false");
                                        retVal = SyncStatus.NETWORK_ERROR;
                                        return;
                                    }
                                    else
                                    {
                                        retVal = SyncStatus.NG;
                                    }
                                }
                                // Close.
                                if (response != null)
                                {
                                    response.Clear();
                                    response = null;
                                }
                            }))
                            {
                                // データの匿名化操作中なのでスキップ。
                                CredentialSyncService._logger.Info("CredentialSyncService data was locked. no operation.");

                                // 動かないで残っている場合があるのでとりあえずエラーで。
                                retVal = SyncStatus.NG;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                        // One folder's exception marks the run NG, but the loop goes on with the
                        // next folder.
                        retVal = SyncStatus.NG;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                // An error from the enumeration itself ends the pass at once as NG.
                return SyncStatus.NG;
            }

            _logger.Info("CredentialSyncService end sync.");
            return retVal;
        }

        /// <summary>
        /// 開始処理
        /// </summary>
        public void Start()
        {
            _logger.Info("Service Start.");
            // 300000 ms and 7200000 ms: the first run comes after five minutes, then one every two
            // hours.
            this._timer = new Timer(timerCallback, null, FIRST_TICK, PERIOD_TICK);
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public void Stop()
        {
            lock (objProc)
            {
                try
                {
                    // Taking objProc first makes Stop wait for a running pass; if Start never ran,
                    // _timer is null and the resulting exception is logged.
                    this._timer.Dispose();
                }
                catch (Exception ex)
                {
                    ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                }
                _logger.Info("Service Stopped.");
            }
        }

        private object writeLogLock = new object();

        /// <summary>
        /// ログ出力。
        /// </summary>
        public void writeLog(string st, params object[] args)
        {
            writeLog(LogLevel.Debug, st, args);
        }

        public void writeLog(LogLevel level, string st, params object[] args)
        {
            lock (writeLogLock)
            {
                // Every message is prefixed with the managed thread ID of the caller, and the lock
                // serializes the calls.
                string threadID = string.Format("ThreadID : {0} ", Thread.CurrentThread.ManagedThreadId);
                _logger.Log(level, threadID + st, args);
            }
        }

        /// <summary>
        /// A response passes only if CheckConnectStatus accepts it and it also contains a result
        /// key.
        /// </summary>
        public bool LifeCheck(Dictionary<string, string> requestResult)
        {
            if (!this.CheckConnectStatus(requestResult))
            {
                return false;
            }

            if (!requestResult.ContainsKey("result"))
            {
                return false;
            }

            return true;
        }

        private bool CheckConnectStatus(Dictionary<string, string> requestResult)
        {
            try
            {
                if (requestResult.ContainsKey("is_throw_exception"))
                {
                    this.writeLog("CheckConnectStatus is_throw_exception");
                    return false;
                }

                if (requestResult.ContainsKey("is_request_timeout"))
                {
                    this.writeLog("CheckConnectStatus is_request_timeout");
                    return false;
                }

                if (requestResult.ContainsKey("http_status_code"))
                {
                    // A non-numeric code throws here and is handled by the catch below as a failed
                    // check.
                    int httpStatusCode = int.Parse(requestResult["http_status_code"]);
                    // Codes from 200 to 399 pass: 302 is accepted, while 404 and 500 fail; a
                    // response without a code skips this check.
                    if ((200 > httpStatusCode) || (400 <= httpStatusCode))
                    {
                        this.writeLog("CheckConnectStatus http_status_code");
                        return false;
                    }
                }

                if (!requestResult.ContainsKey("res"))
                {
                    this.writeLog("CheckConnectStatus no res");
                    return false;
                }
            }
            catch (Exception ex)
            {
                if ((requestResult != null) && (requestResult.Count > 0))
                {
                    foreach (KeyValuePair<string, string> kvp in requestResult)
                    {
                        // Copies every response entry into the exception's Data so the logged
                        // exception carries the whole response.
                        ex.Data.Add(kvp.Key, kvp.Value);
                    }
                }
                writeLog("CheckConnectStatus ex {0}", ex);

                return false;
            }

            return true;
        }

    }
}
