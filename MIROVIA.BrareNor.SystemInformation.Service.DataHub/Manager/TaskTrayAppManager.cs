/*
 * Checks for and starts the tray application in the logged-on user's session. IsAppRunning looks
 * up processes by the configured name and counts one only if its owner SID matches the user given
 * to the constructor. StartTaskTrayApp reads the executable path from the machine-wide Run
 * registry keys, trying the native key and then the Wow6432Node key. It launches the program only
 * if that file exists.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Manager
{

    /// <summary>
    /// タスクトレイアプリケーションの管理クラス
    /// </summary>
    public class TaskTrayAppManager
    {
        /// <summary>
        /// ロガーの保持クラス
        /// </summary>
        private LoggingService _logger;

        /// <summary>
        /// ログオンユーザー
        /// </summary>
        private WindowsIdentity _logonUser;

        /// <summary>
        /// レジストリ起動キー
        /// </summary>
        private const string REG_STARTUP_KEY_1 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The Wow6432Node view holds Run entries written by 32-bit installers on 64-bit Windows.
        /// </summary>
        private const string REG_STARTUP_KEY_2 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logonUser">ログオンユーザー</param>
        public TaskTrayAppManager(WindowsIdentity logonUser)
        {
            // The identity is required because IsAppRunning compares its SID with each process
            // owner.
            if (logonUser == null) { throw new ArgumentNullException(nameof(logonUser)); }
            _logonUser = logonUser;
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// タスクトレイアプリケーション実行確認関数
        /// </summary>
        /// <remarks>
        /// 対象のタスクトレイアプリケーションが起動しているか確認する。
        /// </remarks>
        /// <returns></returns>
        public bool IsAppRunning()
        {
            Process[] psAry = Process.GetProcessesByName(AppCommonConfig.GetValue("TASKTRAY_APP_NAME"));
            // No process with that name means not running, without checking any owners.
            if (psAry == null || psAry.Length == 0) { return false; }

            bool isFound = false;
            foreach (var p in psAry)
            {
                // If the owner cannot be determined, the null-conditional gives null, which never
                // equals the user's SID string, so that process is skipped.
                if (p.GetUserFromProcess()?.User.ToString() == _logonUser.User.ToString())
                {
                    isFound = true;
                    break;
                }
            }
            return isFound;
        }

        /// <summary>
        /// タスクトレイアプリケーション起動関数
        /// </summary>
        /// <remarks>対象のタスクトレイウアプリケーションを起動する</remarks>
        /// <returns></returns>
        public bool StartTaskTrayApp()
        {
            string exePath = GetInstallPathFromRegistory();
            // Both an empty registry value and a path to a missing file return false without
            // trying to launch.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) { return false; }

            return exePath.Launch();
        }
        /// <summary>
        /// レジストリからタスクトレイアプリケーションのインストールパスを取得
        /// </summary>
        /// <returns></returns>
        private string GetInstallPathFromRegistory()
        {
            _logger.PrintDebugLog("GetInstallPathFromRegistory start.");

            Func<string, string> TryGetInstallPath = (path) =>
            {
                // The key is opened read-only under HKLM and disposed after the value is read; a
                // missing key or value yields an empty string.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    if (key == null) { return string.Empty; }

                    var registoryItem = key.GetValue(AppCommonConfig.GetValue("TASKTRAY_APP_STARTUP_REG_KEY"));

                    return registoryItem == null ? string.Empty : registoryItem.ToString();
                }
            };

            string fullPath = TryGetInstallPath(REG_STARTUP_KEY_1);
            _logger.PrintDebugLog(string.Format("key：{0}、value：{1}", REG_STARTUP_KEY_1, fullPath));

            // The second key is tried when the first gives no value or a path that does not exist;
            // its result is returned as is, and StartTaskTrayApp checks it again.
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
            {
                // 1つめのキーで見つからない合は、別キーから探索
                fullPath = TryGetInstallPath(REG_STARTUP_KEY_2);
                _logger.PrintDebugLog(string.Format("key：{0}、value：{1}", REG_STARTUP_KEY_2, fullPath));
            }

            _logger.PrintDebugLog("GetInstallPathFromRegistory end.");
            return fullPath;
        }
    }
}
