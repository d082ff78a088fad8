/*
 * Decides whether a newer client version is available. It reads the installed version from the
 * uninstall entry whose BundleUpgradeCode matches a fixed code. It takes the latest version,
 * installer URL, hash and notification interval either from a cached record or from the web API.
 * It then compares the two versions. The result counts as a success only when both the URL and the
 * hash are present. Any exception, including one from a blank or unparseable version, is logged
 * and gives IsCheckSuccess false with IsNeedUpdate left false.
 */
using MIROVIA.BrareNor.ClientUpdater.Constants;
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi;

using MIROVIA.BrareNor.ClientUpdater.Models;
using MIROVIA.BrareNor.ClientUpdater.Utils;

using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;

using Microsoft.Win32;

using AuthLib;

using System;
using System.IO;
using System.Threading.Tasks;

using MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto.Impl;

namespace MIROVIA.BrareNor.ClientUpdater.Features
{
    internal class UpdateChecker
    {
        /// <summary>
        /// GetCurrentVersion compares this code, ignoring case, with the first element of each
        /// uninstall subkey's BundleUpgradeCode value.
        /// </summary>
        private const string REG_UPGRADE_CODE = "{af5d4913-6fb7-4e18-b7fb-1ae88777158a}";
        private const string REG_PATH = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly LoggingService _logger;

        internal UpdateChecker()
        {
            this._logger = LoggingService.GetInstance();
        }

        internal async Task<UpdateCheckResult> CheckForUpdateAsync(CachedUpdateInfo cachedUpdateInfo)
        {
            this._logger.PrintDebugLog("CheckForUpdateAsync start.");

            // The result starts with false flags, null strings and a zero interval. Whatever was
            // filled in before an exception is what the finally block logs.
            var result = new UpdateCheckResult();
            try
            {
                // 現在のバージョン
                var currentVersion = GetCurrentVersion(REG_UPGRADE_CODE);

                // 最新バージョン、DL　URL等を取得する
                if (cachedUpdateInfo == null)
                {
                    // GetUpdateInfoAsync catches its own errors and returns a newly constructed
                    // UpdateInfo instead of throwing. An API failure is therefore not caught here;
                    // it is judged by the version and URL/hash checks that follow.
                    var updateInfo = await GetUpdateInfoAsync();
                    result.LatestVersion = updateInfo.LatestVersion;
                    result.InstallerUrl = updateInfo.InstallerUrl;
                    result.HashValue = updateInfo.HashValue;

                    // TenantConfigの情報を優先する
                    var notifyIntervalDays = ConstValues.NOTIFY_INTERVAL_DAYS_DEFAULT;
                    var defaultValue = AppCommonConfig.GetValue("NOTIFY_INTERVAL_DAYS");
                    // Order of preference: the server value if present, then the
                    // NOTIFY_INTERVAL_DAYS config value if it parses, then the constant default.
                    // Examples: server 3 gives 3; server null with config "7" gives 7; server null
                    // with config "abc" gives the constant.
                    if (!updateInfo.NotifyIntervalDays.HasValue
                        && int.TryParse(defaultValue, out var intInterval))
                    {
                        notifyIntervalDays = intInterval;
                    }
                    result.NotifyIntervalDays = updateInfo.NotifyIntervalDays.HasValue
                        ? updateInfo.NotifyIntervalDays.Value
                        : notifyIntervalDays;
                }
                else
                {
                    // The cached path makes no network call, and the cached interval is used as
                    // is, with no fallback.
                    result.LatestVersion = cachedUpdateInfo.LatestVersion;
                    result.InstallerUrl = cachedUpdateInfo.InstallerUrl;
                    result.HashValue = cachedUpdateInfo.HashValue;
                    result.NotifyIntervalDays = cachedUpdateInfo.NotifyIntervalDays;
                }

                this._logger.PrintInfoLog($"currentVersion:{currentVersion}, LatestVersion:{result.LatestVersion}");

                // 更新対象かチェック
                result.IsNeedUpdate = IsNeedForUpdate(currentVersion, result.LatestVersion);

                // IsNeedUpdate is set before this check, so a result can have IsNeedUpdate true
                // and IsCheckSuccess false when the URL or hash is missing.
                if(string.IsNullOrWhiteSpace(result.InstallerUrl)||(string.IsNullOrWhiteSpace(result.HashValue)))
                {
                    result.IsCheckSuccess = false;
                }
                else
                {
                    result.IsCheckSuccess = true;
                }
            }
            catch (Exception e)
            {
                this._logger.PrintErrLog(e);
                result.IsCheckSuccess = false;
            }
            finally
            {
                // This runs on both the success path and the exception path, so the final state is
                // always logged.
                this._logger.PrintInfoLog($"IsCheckSuccess:{result.IsCheckSuccess}, " +
                                            $"IsNeedUpdate:{result.IsNeedUpdate}, " +
                                            $"NotifyIntervalDays:{result.NotifyIntervalDays}");
                this._logger.PrintDebugLog($"InstallerUrl:{result.InstallerUrl}, " +
                                            $"HashValue:{result.HashValue}");
            }

            _logger.PrintDebugLog("CheckForUpdateAsync end.");

            return result;
        }

        /// <summary>
        /// Fetches update information from the root URL built by WebApiUtils. Exceptions are logged
        /// and swallowed, and the UpdateInfo created before the call is returned instead.
        /// </summary>
        private async Task<UpdateInfo> GetUpdateInfoAsync()
        {
            this._logger.PrintDebugLog("GetUpdateInfoAsync start.");

            var updateInfo = new UpdateInfo();
            try
            {
                var client = new GetUpdateInfoClient();
                updateInfo = await client.GetUpdateInfo(WebApiUtils.GetRootUrl());
            }
            catch (Exception e)
            {
                this._logger.PrintErrLog(e);
            }

            this._logger.PrintDebugLog("GetUpdateInfoAsync end.");

            return updateInfo;
        }

        /// <summary>
        /// 現在のバージョンを取得
        /// </summary>
        /// <param name="expectedUpgradeCode"></param>
        /// <returns></returns>
        private static string GetCurrentVersion(string expectedUpgradeCode)
        {
            // Returns the DisplayVersion of the first matching uninstall subkey as a string, or
            // empty if it has none. It returns empty when the base key is missing or nothing
            // matches, and IsNeedForUpdate then throws on that empty string.
            using (var baseKey = Registry.LocalMachine.OpenSubKey(REG_PATH))
            {
                if (baseKey == null)
                {
                    return string.Empty;
                }

                foreach (var subKeyName in baseKey.GetSubKeyNames())
                {
                    using (var subKey = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine(REG_PATH, subKeyName)))
                    {
                        // The value is cast to string[], which is the form a multi-string registry
                        // value takes. A value of any other type throws InvalidCastException,
                        // which reaches CheckForUpdateAsync's catch.
                        var savedUpGradeCode = (string[])subKey.GetValue("BundleUpgradeCode", null);
                        if (savedUpGradeCode != null && savedUpGradeCode.Length > 0
                            && string.Compare(savedUpGradeCode[0], expectedUpgradeCode, true) == 0)
                        {
                            return subKey.GetValue("DisplayVersion", string.Empty).ToString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 当前版本是否需要更新
        /// </summary>
        /// <param name="currentVersionStr"></param>
        /// <param name="serverVersionStr"></param>
        /// <returns>true:更新</returns>
        private static bool IsNeedForUpdate(string currentVersionStr, string serverVersionStr)
        {
            if (string.IsNullOrWhiteSpace(currentVersionStr)) throw new ArgumentNullException("currentVersionStr", "Null or Empty.");
            if (string.IsNullOrWhiteSpace(serverVersionStr)) throw new ArgumentNullException("serverVersionStr", "Null or Empty.");

            // Version compares the parts as numbers, not as text: server "1.2.10" against current
            // "1.2.9" returns true. Parts that are left out count as lower, so server "1.2.0"
            // against current "1.2" also returns true. A malformed string throws.
            Version currentVersion = new Version(currentVersionStr);
            Version serverVersion = new Version(serverVersionStr);
            if (serverVersion > currentVersion)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the outcome of one check. The defaults are what a caller sees for any field left
        /// unset when an exception happens.
        /// </summary>
        internal class UpdateCheckResult
        {
            public bool IsCheckSuccess { get; set; } = false;
            public bool IsNeedUpdate { get; set; } = false;
            public string LatestVersion { get; set; } = null;
            public string InstallerUrl { get; set; } = null;
            public string HashValue { get; set; } = null;
            public int NotifyIntervalDays { get; set; } = 0;
        }
    }
}
