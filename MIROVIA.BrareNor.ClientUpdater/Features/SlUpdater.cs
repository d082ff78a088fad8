/*
 * Runs a downloaded installer silently and reports whether it asked for a reboot. First,
 * ExecUpdate looks in two registry uninstall locations for entries with two fixed display names.
 * It passes whether each one was found to the installer as a 1/0 property. It then starts the
 * installer and blocks until it exits. Only exit code 3010 makes the result true; a missing file,
 * an exception or any other exit code gives false.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace MIROVIA.BrareNor.ClientUpdater.Features
{
    class SlUpdater
    {
        private readonly LoggingService _logger;

        private const string CP_REG_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string CP_REG_KEY = "DisplayName";
        private const string CP_REG_VALUE = "HTCloudAuthCP";

        private const string DH_REG_PATH = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DH_REG_KEY = "DisplayName";
        private const string DH_REG_VALUE = "HTDataHubService";

        private const string UPDATE_FLG_TRUE = "1";             // 更新有
        private const string UPDATE_FLG_FALSE = "0";            // 更新無
        /// <summary>
        /// Any other exit code, including 0, makes ExecUpdate return false. A true result therefore
        /// means the installer finished and asked for a restart.
        /// </summary>
        private const int REBOOT_REQUIRED_EXIT_CODE = 3010;     // インストーラのExitCode(3010はReboot Required)

        internal SlUpdater()
        {
            this._logger = LoggingService.GetInstance();
        }

        internal bool ExecUpdate(string installerPath)
        {
            this._logger.PrintDebugLog("ExecUpdate start.");

            // This stays false on every early return and in the catch. It turns true only after
            // the installer has run and returned the reboot code.
            var restartFlg = false;       // 未更新
            try
            {
                if (!File.Exists(installerPath))
                {
                    this._logger.PrintErrLog("Updater file NOT exist.");
                    return restartFlg;
                }
                // Both lookups run before the installer starts, and any registry exception lands
                // in the catch below as a false result. Example: if the CP entry is found and the
                // DataHub entry is not, the arguments end with "CpEnabledCheckbox=1
                // DataHubEnabledCheckbox=0".
                var cpFlg = IsCpExist();
                var dhFlg = IsDataHubExist();

                using (Process process = new Process())
                {
                    var arguments = $"/quiet /norestart CpEnabledCheckbox={ConvertUpdataFlag(cpFlg)} DataHubEnabledCheckbox={ConvertUpdataFlag(dhFlg)}";
                    // With UseShellExecute set to false, FileName is started directly as an
                    // executable rather than through the shell.
                    ProcessStartInfo pInfo = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    };
                    _logger.PrintDebugLog("FileName : " + pInfo.FileName);
                    _logger.PrintInfoLog("Arguments : " + pInfo.Arguments);

                    process.StartInfo = pInfo;
                    process.Start();
                    // There is no timeout here. The calling thread waits as long as the installer
                    // runs, and ExitCode is read only after it has exited.
                    process.WaitForExit();

                    if (process.ExitCode == REBOOT_REQUIRED_EXIT_CODE)
                    {
                        restartFlg = true;      // 已更新
                    }
                    this._logger.PrintInfoLog($"Update end with {restartFlg}.");
                }
            }
            catch (Exception e)
            {
                this._logger.PrintErrLog(e);
                restartFlg = false;             // 未更新
            }

            this._logger.PrintDebugLog("ExecUpdate end.");

            return restartFlg;
        }

        /// <summary>
        /// CP存在チェック
        /// </summary>
        /// <returns></returns>
        private static bool IsCpExist()
        {
            // Scans every subkey under the HKLM uninstall path and stops at the first one whose
            // DisplayName exactly equals the target, comparing case-sensitively. If the base key
            // is missing, the result is false. A DisplayName that is not a string becomes null
            // through "as string" and never matches.
            using (var baseKey = Registry.LocalMachine.OpenSubKey(CP_REG_PATH))
            {
                if (baseKey == null)
                {
                    return false;
                }
                foreach (var subKeyName in baseKey.GetSubKeyNames())
                {
                    using (var subKey = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine(CP_REG_PATH, subKeyName)))
                    {
                        if (subKey.GetValue(CP_REG_KEY) as string == CP_REG_VALUE)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// DH存在チェック
        /// </summary>
        /// <returns></returns>
        private static bool IsDataHubExist()
        {
            // Uses the same scan as IsCpExist, but under the WOW6432Node uninstall path and with
            // the DataHub display name.
            using (var baseKey = Registry.LocalMachine.OpenSubKey(DH_REG_PATH))
            {
                if (baseKey == null)
                {
                    return false;
                }
                foreach (var subKeyName in baseKey.GetSubKeyNames())
                {
                    using (var subKey = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine(DH_REG_PATH, subKeyName)))
                    {
                        if (subKey.GetValue(DH_REG_KEY) as string == DH_REG_VALUE)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// アップデートフラグを変換する
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        private static string ConvertUpdataFlag(bool flag)
        {
            // Turns the found/not-found result into the "1" or "0" text used in the installer's
            // command-line properties.
            return flag ? UPDATE_FLG_TRUE : UPDATE_FLG_FALSE;
        }
    }
}
