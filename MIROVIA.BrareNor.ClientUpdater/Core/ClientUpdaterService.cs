/*
 * Runs as a Topshelf-hosted Windows service that checks for and installs client updates for the
 * single logged-on user. Session logon, unlock and connect events start a check: the per-SID cache
 * is read from the local database, and when it is missing or older than the configured TTL the
 * notification strings are refreshed and the server is queried; otherwise the cached result is
 * reused. An install request arrives as a named-pipe event and downloads, hash-checks and runs the
 * installer using the URL and hash stored in that cache, so a successful check must have stored
 * them first. Both paths share one semaphore, so a check and an install never overlap and a second
 * trigger is dropped rather than queued.
 */
using MIROVIA.BrareNor.ClientUpdater.Communication;
using MIROVIA.BrareNor.ClientUpdater.Constants;
using MIROVIA.BrareNor.ClientUpdater.Features;
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.DB;
using MIROVIA.BrareNor.ClientUpdater.Models;
using MIROVIA.BrareNor.ClientUpdater.Notification;
using MIROVIA.BrareNor.ClientUpdater.Security;
using MIROVIA.BrareNor.ClientUpdater.Utils;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Topshelf;

namespace MIROVIA.BrareNor.ClientUpdater.Core
{
    /// <summary>
    /// アップデーター サービス機能を提供するクラス
    /// </summary>
    class ClientUpdaterService : ServiceControl
    {
        #region 定数

        /// <summary>
        /// キャッシュ有効期限（日）
        /// </summary>
        private const Int32 CACHE_TTL_DAYS_DEFAULT = 1;

        #endregion 定数

        #region 変数

        /// <summary>
        /// Logging Service
        /// </summary>
        private readonly LoggingService _logger;

        /// <summary>
        /// IPC
        /// </summary>
        private NamedPipeReceiver _namedPipeReceiver;

        /// <summary>
        /// 更新処理のセマフォ
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// アップデート情報のキャッシュリポジトリ
        /// </summary>
        private readonly CachedUpdateInfoRepository _cachedUpdateInfoRepository = new CachedUpdateInfoRepository();

        #endregion 変数

        /// <summary>
        /// コンストラクター
        /// </summary>
        public ClientUpdaterService()
        {
            this._logger = LoggingService.GetInstance();
        }

        #region ServiceControl メンバー

        /// <summary>
        /// サービス開始処理
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            _logger.PrintInfoLog("Service Start");
            // StartIpcReceiver has no catch of its own, so an exception while creating the
            // receiver propagates to the host instead of returning true.
            StartIpcReceiver();
            return true;
        }

        /// <summary>
        /// サービス停止処理
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
            _logger.PrintInfoLog("Service Stop");
            // StopIpcReceiver catches and logs its own exceptions, so Stop always reports success.
            StopIpcReceiver();
            return true;
        }

        /// <summary>
        /// サービスでセッション変更イベントを受信時の処理
        /// </summary>
        /// <param name="hostControl">Topshelfコントロールパネル</param>
        /// <param name="args">セッション変更通知イベントのパラメータ</param>
        /// <returns>Task</returns>
        /// <remarks>アップデート情報確認を行う。</remarks>
        public async Task SessionChanged(HostControl hostControl, SessionChangedArguments args)
        {
            // 対象処理以外は除外
            switch (args.ReasonCode)
            {
                // Only events that bring a user to an active desktop start a check; logoff, lock,
                // disconnect and any other reason return before the semaphore is touched.
                case SessionChangeReasonCode.SessionLogon:
                case SessionChangeReasonCode.SessionUnlock:
                case SessionChangeReasonCode.RemoteConnect:
                case SessionChangeReasonCode.ConsoleConnect:
                    break;

                default:
                    return;
            }

            _logger.PrintInfoLog($"SessionChanged event start. ({args.ReasonCode})");
            // acquired records whether this call holds the semaphore, so finally releases only a
            // slot that was taken; releasing one not held would push the count past its maximum of
            // one and throw.
            bool acquired = false;
            try
            {
                // 実行中の場合はスキップ
                if (!await _updateSemaphore.WaitAsync(0))
                {
                    // WaitAsync(0) does not block, so while an install or another check holds the
                    // slot this event is dropped with a warning, not queued.
                    _logger.PrintWarnLog("Update process is running. Skip session changed event.");
                    return;
                }
                acquired = true;

                // ユーザ情報を取得
                String sid = null;
                CachedUpdateInfo updateInfo = null;
                // The one-day default applies when CACHE_TTL_DAYS is missing or not an integer; a
                // configured 0 makes any record dated today or earlier count as expired.
                Int32 cacheTtlDays = CACHE_TTL_DAYS_DEFAULT;

                // ユーザ情報取得
                sid = GetWindowsUser().User.ToString();

                // キャッシュ保持は日後取得
                if (Int32.TryParse(AppCommonConfig.GetValue("CACHE_TTL_DAYS"), out int cacheTtlDaysCfgValue))
                {
                    cacheTtlDays = cacheTtlDaysCfgValue;
                }

                // アップデート情報を取得
                updateInfo = _cachedUpdateInfoRepository.GetCachedUpdateInfo(sid);

                // キャッシュ無し　or 有効期限おぼれの場合WEB検索へ
                if (updateInfo == null || (DateTime.Now.Date - updateInfo.UpdateDateUtc.Date >= TimeSpan.FromDays(cacheTtlDays)))
                {
                    // Expiry compares calendar dates, not elapsed time: with a TTL of 1, a record
                    // written late yesterday gives a difference of one day and is already expired
                    // this morning, while one written early today is reused all day.
                    _logger.PrintInfoLog("Cached update info is null or expired.");

                    // 通知リソース文字列更新
                    UpdateI18nString(sid);

                    // 最新版情報チェック処理
                    await ExecuteCheckForUpdateProcessAsync();
                }
                else
                {
                    // The cached record is handed to the check, and since
                    // ExecuteCheckForUpdateProcessAsync writes the cache only when given null, the
                    // stored date stays unchanged and expiry still counts from the last server
                    // fetch; the i18n strings are not refreshed on this path.
                    _logger.PrintInfoLog("Using cached update info.");
                    // 最新版情報チェック処理
                    await ExecuteCheckForUpdateProcessAsync(updateInfo);
                }
            }
            catch (Exception ex)
            {
                // Any exception from configuration, cache or check is logged and the event ends;
                // finally still releases the semaphore.
                _logger.PrintErrLog(ex);
            }
            finally
            {
                if (acquired)
                {
                    _updateSemaphore.Release();
                }
            }
        }
        #endregion ServiceControl メンバー

        /// <summary>
        /// 更新チェック（バックグラウンド）処理を実行する
        /// </summary>
        /// <returns>Task</returns>
        private async Task ExecuteCheckForUpdateProcessAsync(CachedUpdateInfo cachedUpdateInfo = null)
        {
            // Called only from SessionChanged while the update semaphore is held; cachedUpdateInfo
            // is null when a fresh check is needed and the stored record when the cache is still
            // valid.
            _logger.PrintDebugLog("ExecuteCheckForUpdateProcessAsync start.");
            String sid = null;
            try
            {
                // The SID is looked up again with the same retry loop as the caller and keys both
                // the cache write and the notify interval below.
                sid = GetWindowsUser().User.ToString();
                // 更新チェック
                UpdateChecker updateChecker = new UpdateChecker();
                var checkResult = await updateChecker.CheckForUpdateAsync(cachedUpdateInfo);

                // 更新情報キャッシュ更新 (a failed check is not cached, so the next event checks again)
                if (cachedUpdateInfo == null && checkResult.IsCheckSuccess)
                {
                    // Upsert also stamps UpdateDateUtc, which restarts the TTL that SessionChanged
                    // measures.
                    _cachedUpdateInfoRepository.Upsert(sid, checkResult.LatestVersion, checkResult.InstallerUrl, checkResult.HashValue, checkResult.NotifyIntervalDays);
                }

                if (!checkResult.IsCheckSuccess)
                {
                    // 更新情報取得失敗時
                    _logger.PrintErrLog("Update check failed.");
                    // A failed check has no server-supplied interval, so the configured
                    // NOTIFY_INTERVAL_DAYS decides whether the check-error notice is sent.
                    SendUpdateCheckErrNotifyIfIntervalElapsed();
                }
                else if (!checkResult.IsNeedUpdate)
                {
                    // 更新必要以外の場合
                    _logger.PrintInfoLog("Up to date.");
                }
                else
                {
                    // 通知間隔が経過している場合は、通知する
                    if (IntervalController.IsIntervalElapsed(sid, checkResult.NotifyIntervalDays))
                    {
                        // The interval comes from the check result, and the send time is recorded
                        // right after; this notice and the check-error notice record the same
                        // per-SID time, so either one delays the next of both.
                        NotificationManager.SendUpdateAvailableNotification();
                        IntervalController.UpdateLastNotifyDateTime(sid);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
            _logger.PrintDebugLog("ExecuteCheckForUpdateProcessAsync end.");
        }

        /// <summary>
        /// インストール処理を実行する
        /// </summary>
        private void ExecuteUpdateProcess()
        {
            // Runs inside OnExecuteUpdateReceived's semaphore. Steps run in order: identity,
            // cached URL and hash, temp folder, download, hash check, install; each failure sends
            // the update-error notice and returns without trying later steps.
            _logger.PrintDebugLog("ExecuteUpdateProcess start.");
            try
            {
                var user = GetWindowsUser();
                if (user == null)
                {
                    _logger.PrintErrLog("WindowsIdentity is null.");
                    // WindowsIdentity取得失敗時、エラー通知(一時ファイルとファイルの管理者権限付与に必要）
                    NotificationManager.SendUpdateErrorNotification();
                    return;
                }

                // キャッシュからインストーラのRUL、ハッシュ取得。
                var cachedUpdateInfo = _cachedUpdateInfoRepository.GetCachedUpdateInfo(user.User.ToString());
                // The installer URL and hash come only from the cache written by a successful
                // check, so an install request for a SID with no complete cached record ends here.
                if (cachedUpdateInfo == null || string.IsNullOrWhiteSpace(cachedUpdateInfo.InstallerUrl) || string.IsNullOrWhiteSpace(cachedUpdateInfo.HashValue))
                {
                    _logger.PrintErrLog("Cached update info is null or empty.");
                    // エラー通知
                    NotificationManager.SendUpdateErrorNotification();
                    return;
                }

                // The temp root is the configured TEMP_FOLDER name under the application data
                // folder.
                var tempPath = System.IO.Path.Combine(SystemEnvironment.GetApplicationDataFolderFullName(), AppCommonConfig.GetValue("TEMP_FOLDER"));
                // Full control for the logged-on user is granted only when the folder is first
                // created; an already existing folder keeps its current permissions.
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                    // コピー先フォルダにアクセス権を付与
                    FileUtils.GrantFullControlLogonUser(tempPath, user);
                }
                // 一時フォルダを作る
                using (TemporaryDirectory tmpDr = new TemporaryDirectory(tempPath))
                {
                    // インストーラダウンロード
                    ISlDownloader downloader = new SlLegacyDownloader();
                    // The download counts as failed when the downloader returns false or gives a
                    // blank installer path; either case stops before hashing.
                    if (!downloader.DownloadInstaller(cachedUpdateInfo.InstallerUrl, tmpDr.DirPath, out string installerPath) || string.IsNullOrWhiteSpace(installerPath))
                    {
                        _logger.PrintErrLog("Installer download failed.");
                        // エラー通知
                        NotificationManager.SendUpdateErrorNotification();
                        return;
                    }

                    // インストーラのハッシュ確認
                    if (!HashChecker.IsSameHashValue(installerPath, cachedUpdateInfo.HashValue))
                    {
                        _logger.PrintErrLog("Hash value check failed.");
                        //エラー通知
                        NotificationManager.SendUpdateErrorNotification();
                        return;
                    }

                    // インストーラを実行
                    _logger.PrintInfoLog("Installing...");
                    _logger.PrintDebugLog("Installer Path : " + installerPath);
                    var installer = new SlUpdater();
                    // The file run is the one named by INSTALLER_FILE_NAME inside the temporary
                    // directory, and its result picks the success or error notice.
                    if (installer.ExecUpdate(System.IO.Path.Combine(tmpDr.DirPath, AppCommonConfig.GetValue("INSTALLER_FILE_NAME"))))
                    {
                        NotificationManager.SendUpdateSuccessNotification();
                    }
                    else
                    {
                        NotificationManager.SendUpdateErrorNotification();
                    }
                    _logger.PrintInfoLog("Install finished.");
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
                // Sending the error notice can itself throw; the nested catch logs that so the
                // method still reaches its end log.
                try
                {
                    NotificationManager.SendUpdateErrorNotification();
                }
                catch (Exception e)
                {
                    _logger.PrintErrLog(e);
                }
            }
            _logger.PrintDebugLog("ExecuteUpdateProcess end.");
        }

        /// <summary>
        ///  アップデート指示イベントを受信時の処理
        /// </summary>
        private async void OnExecuteUpdateReceived(object sender, EventArgs e)
        {
            // Being async void, nothing awaits this handler, so every exception is caught inside
            // it.
            _logger.PrintDebugLog("OnExecuteUpdateReceived start.");
            bool acquired = false;
            try
            {
                // 実行中の場合はスキップ
                if (!await _updateSemaphore.WaitAsync(0))
                {
                    // The semaphore is shared with SessionChanged, so an install request during a
                    // running check or install is dropped with only this warning.
                    _logger.PrintWarnLog("Another update process is running. Skip execute update processing.");
                    return;
                }
                acquired = true;

                _logger.PrintInfoLog("ExecuteUpdate Received.");
                // アプリケーションインストール処理
                ExecuteUpdateProcess();
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
            finally
            {
                if (acquired)
                {
                    _updateSemaphore.Release();
                }
            }
            _logger.PrintDebugLog("OnExecuteUpdateReceived end.");
        }

        /// <summary>
        /// IPC通信初期化
        /// </summary>
        private void StartIpcReceiver()
        {
            // A new receiver replaces any earlier field value; the handler is attached before
            // CreatePipeServerAsync is called, and that call is not awaited.
            _logger.PrintDebugLog("InitIpcReceiver start.");
            _namedPipeReceiver = new NamedPipeReceiver();
            // イベントは一度外す（サービスが起動しっぱなしだと二度目以降https通信でセッション変更を受けてイベント発行が二重になるので。。）
            _namedPipeReceiver.ExecuteUpdateReceived -= OnExecuteUpdateReceived;
            _namedPipeReceiver.ExecuteUpdateReceived += OnExecuteUpdateReceived;
            _namedPipeReceiver.CreatePipeServerAsync();
            _logger.PrintDebugLog("InitIpcReceiver end.");
        }

        /// <summary>
        /// IPC通信終了
        /// </summary>
        private void StopIpcReceiver()
        {
            try
            {
                // Dispose runs before the handler is detached and the field cleared; a second Stop
                // finds the field null and does nothing.
                _namedPipeReceiver?.Dispose();
                if (_namedPipeReceiver != null)
                {
                    _namedPipeReceiver.ExecuteUpdateReceived -= OnExecuteUpdateReceived;
                    _namedPipeReceiver = null;
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
        }

        /// <summary>
        ///  通知リソース文字列を更新する
        /// </summary>
        private void UpdateI18nString(String sid)
        {
            try
            {
                // Called only on a cache miss: AuthLib settings are loaded, the user is set from
                // the SID, and the i18n message file is rewritten from getConfig(true). Every
                // failure is only logged, so the update check still runs afterwards.
                if (AuthLib.Settings.InitSettings())
                {
                    // ユーザ情報をセット
                    AuthLib.Settings.UserDTO = DeskTopTimerecorder.Utility.CommonUtility.sidToUserDTO(sid);
                    // i18n更新
                    if (!DeskTopTimerecorder.Entity.I18n.SaveI18nMessageFile(AuthLib.Settings.getConfig(true)))
                    {
                        _logger.PrintWarnLog("i18n save failed.");
                    }
                }
                else
                {
                    _logger.PrintWarnLog("Init AuthLib settings failed.");
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
        }

        /// <summary>
        /// インターバル経過時の場合、更新チェックエラー通知を送信する
        /// </summary>
        private void SendUpdateCheckErrNotifyIfIntervalElapsed()
        {
            // The default is used when the setting is missing or not an integer.
            Int32 notifyIntervalDays = ConstValues.NOTIFY_INTERVAL_DAYS_DEFAULT;
            // Example: with NOTIFY_INTERVAL_DAYS set to 7, a failed check sends the check-error
            // notice only when IntervalController finds 7 days elapsed for this SID, and then
            // records the send.
            try
            {
                // ユーザ情報を取得
                var user = GetWindowsUser();
                var sid = user.User.ToString();

                // 通知インターバルチェック
                if (Int32.TryParse(AppCommonConfig.GetValue("NOTIFY_INTERVAL_DAYS"), out int resultRn))
                {
                    notifyIntervalDays = resultRn;
                }
                // 指定インターバル経過してもエラー通知出来てなければ専用のエラー通知を送信
                if (IntervalController.IsIntervalElapsed(sid, notifyIntervalDays))
                {
                    NotificationManager.SendUpdateCheckErrorNotification();
                    IntervalController.UpdateLastNotifyDateTime(sid);
                }
            }
            catch (Exception ex)
            {
                _logger.PrintErrLog(ex);
            }
        }

        /// <summary>
        /// ユーザ情報を取得
        /// </summary>
        private WindowsIdentity GetWindowsUser()
        {
            // SIDを取得する
            WindowsIdentity[] userList = null;
            // The lambda throws when the user list fails validation, so RetryHelper treats the
            // attempt as failed and repeats it as set by RetryMaxCount and RetryInterval.
            RetryHelper helper = new RetryHelper()
            {
                RetryMaxCount = 3,
                RetryInterval = 5000,
            };
            helper.Execute(() =>
            {
                userList = SessionUtils.GetLogonUserSids();
                if (!ValidateUserList(userList))
                {
                    throw new InvalidOperationException("Invalid user list.");
                }
            });
            // When the helper reports a last exception, null is returned instead of an identity.
            if (helper.LastException != null)
            {
                return null;
            }

            // Validation allows only one distinct SID, so the first entry stands for every session
            // in the list.
            return userList[0];
        }

        /// <summary>
        /// 検証用：ユーザのSIDを取得し、アップデート処理が続行出来るか
        /// </summary>
        private bool ValidateUserList(WindowsIdentity[] userList)
        {
            // ログオンしているユーザのSIDを取得する
            _logger.PrintDebugLog($"Active User Count：{(userList == null ? "null" : userList.Length.ToString())}");
            // A null or empty list means no logged-on user was found; returning false makes
            // GetWindowsUser's lambda throw and retry.
            if (userList == null || userList.Length == 0)
            {
                _logger.PrintInfoLog("Couldn't retrieve the user identifier.");
                return false;
            }

            // Sessions are compared by SID: two sessions of the same user give one distinct SID
            // and pass, while sessions of two users give two and stop the update.
            var distinctSids = userList.Select(u => u.User).Distinct().ToList();

            if (distinctSids.Count != 1)
            {
                // Every SID, duplicates included, is joined with commas for the warning.
                System.Text.StringBuilder userInfo = new System.Text.StringBuilder();
                userInfo.Append(userList[0].User.ToString());
                for (int i = 1; i < userList.Length; i++)
                {
                    userInfo.Append("," + userList[i].User.ToString());
                }
                _logger.PrintWarnLog("Processing ended because multiple active sessions were detected. User Sids：{0}", userInfo.ToString());
                return false;
            }
            return true;
        }
    }
}
