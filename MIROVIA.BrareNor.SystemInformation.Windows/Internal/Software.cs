/*
 * Lists installed programs from the registry uninstall keys and returns them as two sorted,
 * de-duplicated lists, one machine-wide and one per-user. RunCollect reads both uninstall paths
 * through both the 32-bit and 64-bit views of HKEY_LOCAL_MACHINE. It then reads the same four
 * combinations either from the process's current-user hive or, when WindowsUser is set, under that
 * user's SID in HKEY_USERS. GetSoftwareInfo walks each uninstall key's subkeys and keeps only
 * entries that IsProgramVisible accepts. When DisplayName is empty it resolves the name through
 * GetLocalizedDisplayName, and when InstallDate does not parse it uses the key's last-write date
 * from GetKeyLastWriteDate.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using MIROVIA.BrareNor.SystemInformation.Windows.DataModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.Windows.Internal
{
    // 64位应用程序的增加卸载程序的注册表
    // 在HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall 64位程序的信息
    // 在HKLM\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall 32位程序的信息
    // 在HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall 当前用户的64位程序
    // 在HKCU\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall 当前用户的32位程序
    // 在HKU\[UserSID]\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
    // 在HKU\[UserSID]\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall

    internal class Software
    {
        // 注册表路径
        private const string REG_UNINSTALL_PATH_1 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Both paths are read through both registry views, so one installation can be returned by
        /// several reads; the merge in RunCollect keeps only the first copy.
        /// </summary>
        private const string REG_UNINSTALL_PATH_2 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REG_DISPLAYNAME = "DisplayName";
        private const string REG_DISPLAYNAME_LOCALIZE = "DisplayName_Localized";
        private const string REG_DISPLAYVERSION = "DisplayVersion";
        private const string REG_INSTALLDATE = "InstallDate";
        private const string REG_PUBLISHER = "Publisher";
        private const string REG_RELEASETYPE = "ReleaseType";
        private const string REG_SYSTEMCOMPONENT = "SystemComponent";
        private const string REG_PARENTDISPLAYNAME = "ParentDisplayName";
        private const string REG_UNINSTALLSTRING = "UninstallString";
        private const string REG_INSTALLLOCATION = "InstallLocation";
        private const string REG_INSTALLSOURCE = "InstallSource";
        private const string REG_WINDOWSINSTALLER = "WindowsInstaller";

        // 分支定义
        private const int HKEY_CURRENT_USER = -2147483647;
        /// <summary>
        /// Predefined root-key handles written as signed 32-bit ints (HKEY_LOCAL_MACHINE is
        /// 0x80000002), passed straight to RegOpenKeyEx in GetKeyLastWriteDate.
        /// </summary>
        private const int HKEY_LOCAL_MACHINE = -2147483646;
        private const int HKEY_USERS = -2147483645;

        // 权限
        private const int KEY_READ = 0x20019;
        /// <summary>
        /// Exactly one of the two WOW64 flags is OR'd into KEY_READ, chosen from the RegistryView,
        /// so the raw Win32 read targets the same view as the managed enumeration.
        /// </summary>
        private const int KEY_WOW64_64KEY = 0x0100;
        /// <summary>
        /// This flag makes RegOpenKeyEx use the 32-bit registry view.
        /// </summary>
        private const int KEY_WOW64_32KEY = 0x0200;

        // 返回
        private const int ERROR_SUCCESS = 0;

        // 支持多语言安装信息，方法用于获取当前语言的安装信息
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

        // 打开指定注册表项
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegOpenKeyEx(int hKey, string subKey, int ulOptions, int samDesired, out IntPtr hkResult);

        // 获取指定注册表项的信息
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryInfoKey(IntPtr hKey, StringBuilder lpClass, ref uint lpcClass, IntPtr lpReserved,
            out uint lpcSubKeys, out uint lpcMaxSubKeyLen, out uint lpcMaxClassLen, out uint lpcValues,
            out uint lpcMaxValueNameLen, out uint lpcMaxValueLen, out uint lpcbSecurityDescriptor, out long lpftLastWriteTime);

        // 关闭注册表
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);


        /// <summary>
        /// 获取当前用户信息
        /// </summary>
        internal WindowsIdentity WindowsUser { get; set; }
        /// <summary>
        /// Runs the same synchronous collection on a thread-pool task; any exception from the
        /// registry reads surfaces when the task is awaited.
        /// </summary>
        internal Task<SoftwareData> RunCollectAsync()
        {
            return Task.Run(() => { return RunCollect(); });
        }
        /// <summary>
        /// Performs eight reads, four machine-wide and four per-user, before merging anything. A
        /// read whose key does not exist contributes an empty list rather than failing.
        /// </summary>
        internal SoftwareData RunCollect()
        {
            // The catch only rethrows, so exceptions such as a SecurityException from a subkey
            // read abort the whole collection and reach the caller.
            try
            {
                // 第一个参数确定注册表基点；
                // 第二个参数确定以64位还是32位视图访问。
                List<SoftwareInfo> systemView32Path1 = GetSoftwareInfo(RegistryHive.LocalMachine, RegistryView.Registry32, REG_UNINSTALL_PATH_1);
                List<SoftwareInfo> systemView32Path2 = GetSoftwareInfo(RegistryHive.LocalMachine, RegistryView.Registry32, REG_UNINSTALL_PATH_2);
                List<SoftwareInfo> systemView64Path1 = GetSoftwareInfo(RegistryHive.LocalMachine, RegistryView.Registry64, REG_UNINSTALL_PATH_1);
                List<SoftwareInfo> systemView64Path2 = GetSoftwareInfo(RegistryHive.LocalMachine, RegistryView.Registry64, REG_UNINSTALL_PATH_2);
                List<SoftwareInfo> userView32Path1 = null;
                List<SoftwareInfo> userView32Path2 = null;
                List<SoftwareInfo> userView64Path1 = null;
                List<SoftwareInfo> userView64Path2 = null;
                // With no WindowsUser, HKEY_CURRENT_USER of the running process is read. Otherwise
                // the SID-prefixed path under HKEY_USERS is used, and if no key exists there those
                // four lists simply come back empty.
                if (WindowsUser == null)
                {
                    userView32Path1 = GetSoftwareInfo(RegistryHive.CurrentUser, RegistryView.Registry32, REG_UNINSTALL_PATH_1);
                    userView32Path2 = GetSoftwareInfo(RegistryHive.CurrentUser, RegistryView.Registry32, REG_UNINSTALL_PATH_2);
                    userView64Path1 = GetSoftwareInfo(RegistryHive.CurrentUser, RegistryView.Registry64, REG_UNINSTALL_PATH_1);
                    userView64Path2 = GetSoftwareInfo(RegistryHive.CurrentUser, RegistryView.Registry64, REG_UNINSTALL_PATH_2);
                }
                else
                {
                    // The SID string becomes the first path segment, for example
                    // "S-1-5-21-…-1001\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall".
                    string basePath1 = $"{WindowsUser.User.ToString()}\\{REG_UNINSTALL_PATH_1}";
                    string basePath2 = $"{WindowsUser.User.ToString()}\\{REG_UNINSTALL_PATH_2}";
                    userView32Path1 = GetSoftwareInfo(RegistryHive.Users, RegistryView.Registry32, basePath1);
                    userView32Path2 = GetSoftwareInfo(RegistryHive.Users, RegistryView.Registry32, basePath2);
                    userView64Path1 = GetSoftwareInfo(RegistryHive.Users, RegistryView.Registry64, basePath1);
                    userView64Path2 = GetSoftwareInfo(RegistryHive.Users, RegistryView.Registry64, basePath2);
                }
                List<SoftwareInfo> systemMergedList = new List<SoftwareInfo>();
                List<SoftwareInfo> userMergedList = new List<SoftwareInfo>();

                // 合并逻辑，始终保持集合1的优先级，当合并的元素和集合中现有元素一致，则保留原来的
                Action<List<SoftwareInfo>, List<SoftwareInfo>> mergeAction = (list, mergedList) =>
                {
                    if (list == null || list.Count <= 0) return;
                    list.ForEach((i) =>
                    {
                        // Entries count as duplicates only when Name, Publisher and DisplayVersion
                        // are all equal as strings, so "App 1.2" and "App 1.3" are both kept. Each
                        // check scans the whole merged list, so merging costs time proportional to
                        // the square of the entry count.
                        if (mergedList.FirstOrDefault(j => i.Name == j.Name && i.Publisher == j.Publisher && i.DisplayVersion == j.DisplayVersion) == null)
                        {
                            mergedList.Add(i);
                        }
                    });
                };

                // 系统安装的软件
                mergeAction(systemView32Path1, systemMergedList);
                // Call order sets priority: for a duplicate, the copy from the earliest read
                // (32-bit view, Wow6432Node path) is retained, including its RegKeyPath and
                // InstallDate.
                mergeAction(systemView32Path2, systemMergedList);
                mergeAction(systemView64Path1, systemMergedList);
                mergeAction(systemView64Path2, systemMergedList);
                // 用户安装的软件
                mergeAction(userView32Path1, userMergedList);
                mergeAction(userView32Path2, userMergedList);
                mergeAction(userView64Path1, userMergedList);
                mergeAction(userView64Path2, userMergedList);

                // 排序
                systemMergedList = systemMergedList.OrderBy(r => r.Name).ThenBy(r => r.Publisher).ThenBy(r => r.DisplayVersion).ToList();
                // Sorting uses the default culture-aware string comparer, and null Publisher or
                // DisplayVersion values sort before non-null ones within the same Name.
                userMergedList = userMergedList.OrderBy(r => r.Name).ThenBy(r => r.Publisher).ThenBy(r => r.DisplayVersion).ToList();
                return new SoftwareData()
                {
                    AllUsers = systemMergedList,
                    CurrentUser = userMergedList
                };
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取软件列表信息
        /// </summary>
        /// <param name="registyHive">注册表基点</param>
        /// <param name="registryView">注册表视图</param>
        /// <param name="subKeyPath">子项路径</param>
        /// <returns></returns>
        private List<SoftwareInfo> GetSoftwareInfo(RegistryHive registyHive, RegistryView registryView, string subKeyPath)
        {
            // Returns an empty list, never null, when the uninstall key is absent or has no
            // visible entries.
            List<SoftwareInfo> list = new List<SoftwareInfo>();
            try
            {
                // The base key is opened in the requested view, so the same subKeyPath can resolve
                // to different physical keys under Registry32 and Registry64.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registyHive, registryView))
                {
                    using (RegistryKey uninstallKey = baseKey.OpenSubKey(subKeyPath, false))
                    {
                        if (uninstallKey == null) return list;
                        foreach (var item in uninstallKey.GetSubKeyNames())
                        {
                            // OpenSubKey returns null if the subkey disappeared between
                            // enumeration and opening; such entries are skipped rather than
                            // treated as errors.
                            using (RegistryKey subReg = uninstallKey.OpenSubKey(item, false))
                            {
                                if (subReg == null) continue;
                                if (IsProgramVisible(subReg) == false) continue;
                                string display_name = subReg.GetValue(REG_DISPLAYNAME)?.ToString();
                                string display_name_localized = subReg.GetValue(REG_DISPLAYNAME_LOCALIZE)?.ToString();
                                string display_version = subReg.GetValue(REG_DISPLAYVERSION)?.ToString();
                                string publisher = subReg.GetValue(REG_PUBLISHER)?.ToString();
                                string install_date = subReg.GetValue(REG_INSTALLDATE)?.ToString();
                                string install_location = subReg.GetValue(REG_INSTALLLOCATION)?.ToString();
                                string install_source = subReg.GetValue(REG_INSTALLSOURCE)?.ToString();
                                string uninstall_string = subReg.GetValue(REG_UNINSTALLSTRING)?.ToString();
                                DateTime? date_Installdate = DateTimeUtils.ConvertToDate(install_date);
                                var softInfo = new SoftwareInfo();
                                if (!string.IsNullOrEmpty(display_name))
                                {
                                    softInfo.Name = display_name;
                                }
                                else
                                {
                                    // This branch is reached only when DisplayName is empty. The
                                    // visibility filter required one of the two names to be
                                    // non-empty, so the localized value is normally present here.
                                    // If resolution fails, the empty result makes the entry be
                                    // skipped on the next check.
                                    softInfo.Name = GetLocalizedDisplayName(display_name_localized);
                                }
                                if (string.IsNullOrEmpty(softInfo.Name)) continue;
                                softInfo.DisplayVersion = display_version;
                                softInfo.Publisher = publisher;

                                if (!string.IsNullOrEmpty(install_date) && date_Installdate != null)
                                {
                                    // "/" in a custom format string is the culture's date
                                    // separator, so the text may read "2021-03-04" rather than
                                    // "2021/03/04" under some cultures; the fallback path formats
                                    // dates the same way.
                                    softInfo.InstallDate = date_Installdate.Value.ToString("yyyy/MM/dd");
                                }
                                else
                                {
                                    // Path.Combine joins with a backslash, for example
                                    // "SOFTWARE\…\Uninstall" plus "{GUID}" gives the full subkey
                                    // path, SID prefix included for HKEY_USERS. InstallDate ends
                                    // up empty if the key cannot be opened or queried.
                                    softInfo.InstallDate = GetKeyLastWriteDate(registyHive, registryView, Path.Combine(subKeyPath, item));
                                }
                                softInfo.InstallLocation = install_location;
                                softInfo.InstallSource = install_source;
                                softInfo.OSType = Common.Enum.OSType.Windows.ToString();
                                // Name is the full key path including the hive name, for example
                                // "HKEY_LOCAL_MACHINE\SOFTWARE\…\Uninstall\{GUID}".
                                softInfo.RegKeyPath = subReg.Name;
                                softInfo.UnInstallString = uninstall_string;
                                list.Add(softInfo);
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return list;
        }
        /// <summary>
        /// Returns true only when all of these hold: a display name exists; WindowsInstaller is "1"
        /// or an UninstallString exists; ReleaseType and ParentDisplayName are both empty; and
        /// SystemComponent is absent or "0". For example, an entry with a name, an UninstallString
        /// and SystemComponent set to DWORD 1 is hidden.
        /// </summary>
        private bool IsProgramVisible(RegistryKey subkey)
        {
            string displayName = subkey.GetValue(REG_DISPLAYNAME)?.ToString();
            string displayName_localized = subkey.GetValue(REG_DISPLAYNAME_LOCALIZE)?.ToString();
            string releaseType = subkey.GetValue(REG_RELEASETYPE)?.ToString();
            string systemComponent = subkey.GetValue(REG_SYSTEMCOMPONENT)?.ToString();
            string parentDisplayName = subkey.GetValue(REG_PARENTDISPLAYNAME)?.ToString();
            string uninstallString = subkey.GetValue(REG_UNINSTALLSTRING)?.ToString();
            string windowsInstaller = subkey.GetValue(REG_WINDOWSINSTALLER)?.ToString();
            // Since && binds tighter than ||, the middle group reads as (WindowsInstaller == "1")
            // OR a non-empty UninstallString; a DWORD value of 1 becomes "1" through ToString.
            if ((!string.IsNullOrEmpty(displayName) || !string.IsNullOrEmpty(displayName_localized)) &&                             // DisplayName或者DisplayName_Localized不为null
                (windowsInstaller != null && windowsInstaller == "1" || !string.IsNullOrEmpty(uninstallString)) &&     // Windowsinstaller == "1"或者UninstallString不为null
                (string.IsNullOrEmpty(releaseType) && string.IsNullOrEmpty(parentDisplayName)))                             // ReleaseType和ParentDisplayName为null
            {
                //反向判断
                return systemComponent == null || systemComponent == "0"; // SystemComponent != 1
            }
            return false;
        }
        private string GetLocalizedDisplayName(string displayName_localized)
        {
            if (string.IsNullOrEmpty(displayName_localized))
            {
                throw new ArgumentNullException(nameof(displayName_localized));
            };
            // The buffer capacity of 1024 characters is passed as the character count, so longer
            // resolved names are cut off or fail to load.
            StringBuilder sb_displayname = new StringBuilder(1024);
            if (SHLoadIndirectString(displayName_localized, sb_displayname, sb_displayname.Capacity, IntPtr.Zero) == 0)
            {
                return sb_displayname.ToString();
            };
            return string.Empty;

        }
        /// <summary>
        /// Reads the key's last-write time through raw Win32 calls, because RegistryKey offers no
        /// way to get it. It returns a "yyyy/MM/dd" string, or an empty string when the key cannot
        /// be opened or queried.
        /// </summary>
        private string GetKeyLastWriteDate(RegistryHive registyHive, RegistryView registryView, string subKey)
        {
            IntPtr hKey = IntPtr.Zero;
            try
            {
                // The int.MinValue start is overwritten in every branch below; any hive other than
                // these three falls back to HKEY_LOCAL_MACHINE.
                int basekey = int.MinValue;
                switch (registyHive)
                {
                    case RegistryHive.LocalMachine:
                        basekey = HKEY_LOCAL_MACHINE;
                        break;
                    case RegistryHive.CurrentUser:
                        basekey = HKEY_CURRENT_USER;
                        break;
                    case RegistryHive.Users:
                        basekey = HKEY_USERS;
                        break;
                    default:
                        basekey = HKEY_LOCAL_MACHINE;
                        break;
                }
                // 确定注册表项权限
                if (RegOpenKeyEx(basekey, subKey, 0, KEY_READ | (registryView == RegistryView.Registry32 ? KEY_WOW64_32KEY : KEY_WOW64_64KEY), out hKey) != ERROR_SUCCESS)
                {
                    // On open failure no handle was obtained, so the finally block has nothing to
                    // close and the caller gets an empty InstallDate.
                    return string.Empty;
                }
                uint lpClass = 0;
                // 初始化
                StringBuilder builderClassName = new StringBuilder(255);

                // 获取注册表最后修改日期
                Int32 ret = RegQueryInfoKey(
                                hKey,
                                builderClassName,
                                ref lpClass,
                                IntPtr.Zero,
                                out uint lpcSubKeys,      // 子项个数
                                out uint lpcMaxSubKeyLen, // 子项名称中最长项的长度
                                out uint lpcMaxClassLen,  // 派生类的子项名称中最长项的长度
                                out uint lpcValues,       // 值
                                out uint lpcMaxValueNameLen, // 最长值名称的长度
                                out uint lpcMaxValueLen, // 最长值的长度
                                out uint lpcbSecurityDescriptor, // 安全描述符的长度
                                out long lpftLastWriteTime
                            );
                if (ret != ERROR_SUCCESS)
                {//返回0表示获取成功
                    return string.Empty;
                }
                // The FILETIME counts 100-nanosecond ticks since 1601 UTC. FromFileTime converts
                // it to local time, so near midnight the reported date can differ from the UTC
                // date.
                DateTime lastWrite = DateTime.FromFileTime(lpftLastWriteTime);
                return lastWrite.ToString("yyyy/MM/dd");
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on every path after a successful open, including a failed query or an
                // exception, so the native handle is always released.
                if (hKey != IntPtr.Zero) RegCloseKey(hKey);
            }
        }
    }
}
