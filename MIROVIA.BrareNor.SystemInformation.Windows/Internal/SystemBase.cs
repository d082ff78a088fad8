/*
 * Collects one SystemInfo snapshot of the machine and its user from several sources: WMI queries
 * for the hardware UUID and OS caption, the registry for version numbers and the last shutdown
 * time, the IP configuration or the Azure AD join API for the domain, a LiteDB store for the last
 * logon, and a Patch object for the last update date. RunCollect calls these readers one after
 * another and fills the model, and RunCollectAsync only moves that work onto the thread pool. The
 * one piece of shared state is WindowsUser, which must be set before collecting if an identity
 * other than the running process should be reported. Date values are written as strings in the
 * pattern yyyy/MM/dd HH:mm:ss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Windows.DataModels;
using Microsoft.Win32;
using System.Management;

namespace MIROVIA.BrareNor.SystemInformation.Windows.Internal
{
    /// <summary>
    /// システム基本情報情報収集処理
    /// </summary>
    internal class SystemBase
    {
        #region レジストリパス
        /// <summary>OS情報パス</summary>
        private const string REG_OS_PATH = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>ログイン情報パス</summary>
        private const string REG_LOGIN_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        /// <summary>シャットダウン情報パス</summary>
        private const string REG_WINDOWS_PATH = @"SYSTEM\CurrentControlSet\Control\Windows";
        #endregion
        #region レジストリキー
        /// <summary>Windows表示バージョン</summary>
        private const string REG_DISPLAY_VERSION = "DisplayVersion";
        /// <summary>ビルド</summary>
        private const string REG_BUILD = "CurrentBuild";
        /// <summary>UBR</summary>
        private const string REG_UBR = "UBR";
        /// <summary>最終ログインユーザ</summary>
        private const string REG_LAST_LOGIN_USER = "LastLoggedOnUser";
        /// <summary>最終シャットダウン日時</summary>
        private const string REG_SHUTDOWN_TIME = "ShutdownTime";
        #endregion

        #region Win32 API
        /// <summary>
        /// NetFreeAadJoinInformation win32 API宣言
        /// </summary>
        /// <param name="pJoinInfo"></param>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);

        /// <summary>
        /// NetGetAadJoinInformation win32 API宣言
        /// </summary>
        /// <param name="pcszTenantId"></param>
        /// <param name="ppJoinInfo"></param>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetAadJoinInformation(string pcszTenantId, out IntPtr ppJoinInfo);

        /// <summary>
        /// DSREG_JOIN_INFO構造体定義
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSREG_JOIN_INFO
        {
            /// <summary>
            /// The fields follow the native DSREG_JOIN_INFO layout in order under
            /// LayoutKind.Sequential, and Marshal.PtrToStructure reads them by position. Adding,
            /// removing or reordering a field shifts every later one, and IdpDomain would then be
            /// read from the wrong slot.
            /// </summary>
            public int joinType;
            /// <summary>
            /// pJoinCertificate and pUserInfo stay raw pointers because only IdpDomain is read, but
            /// they must remain here to keep the later offsets right.
            /// </summary>
            public IntPtr pJoinCertificate;
            [MarshalAs(UnmanagedType.LPWStr)] public string DeviceId;
            [MarshalAs(UnmanagedType.LPWStr)] public string IdpDomain;
            [MarshalAs(UnmanagedType.LPWStr)] public string TenantId;
            [MarshalAs(UnmanagedType.LPWStr)] public string JoinUserEmail;
            [MarshalAs(UnmanagedType.LPWStr)] public string TenantDisplayName;
            [MarshalAs(UnmanagedType.LPWStr)] public string MdmEnrollmentUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string MdmTermsOfUseUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string MdmComplianceUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserSettingSyncUrl;
            public IntPtr pUserInfo;
        }
        #endregion

        #region Methods
        #region 非同期処理呼び出しメソッド
        /// <summary>
        /// システム基本情報を取得する（非同期）
        /// </summary>
        /// <returns>システム基本情報</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        internal Task<SystemInfo> RunCollectAsync()
        {
            // Task.Run executes RunCollect on a thread-pool thread, so any exception it throws is
            // stored in the returned task and raised when the task is awaited, not here.
            return Task.Run(() => { return RunCollect(); });
        }
        #endregion
        #region プロパティ
        /// <summary>ログオンユーザ情報</summary>
        internal WindowsIdentity WindowsUser { get; set; }
        #endregion

        /// <summary>
        /// システム基本情報を取得する
        /// </summary>
        /// <returns>システム基本情報</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        internal SystemInfo RunCollect()
        {
            // The catch only rethrows with throw;, which keeps the original stack trace. A failure
            // in any reader below therefore ends the whole collection, and no partly filled model
            // is returned.
            try
            {
                SystemInfo systemInfoModel = new SystemInfo();

                // WindowsUUIDを取得
                systemInfoModel.Uuid = GetWindowsUuid();
                // ホスト名称を取得
                systemInfoModel.ComputerName = Environment.MachineName;
                // ドメイン名称を取得
                systemInfoModel.DomainName = GetDomainName();
                // OS名称を取得
                systemInfoModel.Edition = GetOsName();

                // OSバージョン情報を取得
                Dictionary<string, string> osVersions = GetOsVersion();
                // GetOsVersion returns null only when the CurrentVersion key can't be opened.
                // Otherwise it always stores both keys, so the two indexers below can't throw
                // KeyNotFoundException. On null, DisplayVersion and Version stay null.
                if (osVersions != null)
                {
                    systemInfoModel.DisplayVersion = osVersions[REG_DISPLAY_VERSION];
                    systemInfoModel.Version = osVersions[REG_BUILD];
                }

                // ログオンユーザー情報を取得
                if (WindowsUser != null)
                {
                    // A WindowsUser set by the caller takes precedence over the process identity.
                    // User is its SID, written in the string form that ToString produces.
                    systemInfoModel.Sid = WindowsUser.User.ToString();
                    systemInfoModel.LoginUser = WindowsUser.Name;
                }
                else
                {
                    // Without WindowsUser, the account the process itself runs under is reported.
                    WindowsIdentity windowsUser = WindowsIdentity.GetCurrent();
                    systemInfoModel.Sid = windowsUser.User.ToString();
                    systemInfoModel.LoginUser = windowsUser.Name;
                }

                // 最終ログイン情報を取得
                Tuple<string, DateTime?> lastLoginInfo = GetLastLoginInfoFromDB();
                // A null tuple, meaning no record in the store, leaves both LastLoginUser and
                // LastLoginDate null. A record that has no time still gives the user name.
                systemInfoModel.LastLoginUser = lastLoginInfo == null ? null : lastLoginInfo.Item1;
                // ToUniversalTime converts a Local or Unspecified value as local time and leaves a
                // Utc value unchanged. For example, on a machine at UTC+9 a stored 09:30:00 is
                // written as 00:30:00.
                systemInfoModel.LastLoginDate = lastLoginInfo == null || !lastLoginInfo.Item2.HasValue ? null : lastLoginInfo.Item2.Value.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss");

                // シャットダウン時刻を取得
                DateTime? utctLastShutDownTime = GetUtctLastShutDownTime();
                // The shutdown time is formatted exactly as GetUtctLastShutDownTime returns it,
                // with no further time-zone conversion.
                systemInfoModel.LastShutdownTime = utctLastShutDownTime == null ? null : utctLastShutDownTime.Value.ToString("yyyy/MM/dd HH:mm:ss");

                // 最終パッチ適用日時を取得
                Patch patch = new Patch();
                // A null date from the Patch object leaves LastUpdateDate null instead of failing
                // the collection.
                DateTime? lastUpdateDate = patch.GetUtcLastUpdateDate();
                systemInfoModel.LastUpdateDate = lastUpdateDate == null ? null : lastUpdateDate.Value.ToString("yyyy/MM/dd HH:mm:ss");

                // The collection time is stamped last, so it is taken after every WMI, registry
                // and database read above has finished.
                systemInfoModel.CollectionDate = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                return systemInfoModel;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// WindowsUUIDを取得する
        /// </summary>
        /// <returns>Windows UUID</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        internal string GetWindowsUuid()
        {
            try
            {
                string windowsUuid = string.Empty;
                string query = "SELECT UUID FROM Win32_ComputerSystemProduct";

                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                {
                    // Each returned object overwrites windowsUuid, so the UUID of the last object
                    // is kept. With no objects, the empty string set above is returned, and a
                    // missing UUID property gives null.
                    foreach (ManagementObject managementBaseObject in managementObjectCollection)
                    {
                        windowsUuid = managementBaseObject["UUID"] == null ? null : managementBaseObject["UUID"].ToString();
                    }
                }
                return windowsUuid;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ドメイン名称を取得する
        /// </summary>
        /// <returns>ドメイン名</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private string GetDomainName()
        {
            // ドメイン参加情報を取得
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // The domain from the IP configuration is used first. Only when it is null, empty or
            // whitespace does the code ask for Azure AD join information.
            if (!string.IsNullOrWhiteSpace(domainName))
            {
                return domainName;
            }

            // AADJ
            string tenantId = null;
            IntPtr pJoinInfo = IntPtr.Zero;

            try
            {
                NetFreeAadJoinInformation(IntPtr.Zero);

                int mngrResult = NetGetAadJoinInformation(tenantId, out pJoinInfo);
                // A non-zero result code or a null buffer both mean there is no join information,
                // for example on a machine that is joined to no domain. Both cases give an empty
                // string instead of an exception.
                if (mngrResult != 0 || pJoinInfo == IntPtr.Zero)
                {
                    return string.Empty;
                }

                // PtrToStructure marshals the LPWStr fields into managed strings, so IdpDomain is
                // already a .NET string before the finally block frees the native buffer.
                DSREG_JOIN_INFO aadJoinInfo = (DSREG_JOIN_INFO)Marshal.PtrToStructure(pJoinInfo, typeof(DSREG_JOIN_INFO));
                return aadJoinInfo.IdpDomain;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The buffer comes from NetGetAadJoinInformation and is released with
                // NetFreeAadJoinInformation. The check skips the release when no buffer was
                // obtained. Because this is a finally block, it also runs on the early return
                // above.
                if (pJoinInfo != IntPtr.Zero)
                {
                    NetFreeAadJoinInformation(pJoinInfo);
                }
            }
        }

        /// <summary>
        /// OS名称を取得する
        /// </summary>
        /// <returns>OS名称</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private string GetOsName()
        {
            try
            {
                string osName = string.Empty;
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    // Only the first returned object is examined, since every branch ends with
                    // break. A null Caption leaves osName as the empty string.
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        if (managementObject["Caption"] == null)
                        {
                            break;
                        }
                        else
                        {
                            osName = managementObject["Caption"].ToString();
                            // The suffix follows the bitness of the operating system, not of the
                            // process, so a 32-bit process on 64-bit Windows still reports "
                            // 64-bit". For example, caption C becomes "C 64-bit".
                            if (Environment.Is64BitOperatingSystem)
                            {
                                osName += " 64-bit";
                                break;
                            }
                            else
                            {
                                osName += " 32-bit";
                                break;
                            }
                        }
                    }
                }

                return osName;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// OSバージョンを取得する
        /// </summary>
        /// <returns>OSバージョン</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private Dictionary<string, string> GetOsVersion()
        {
            Dictionary<string, string> osVersion = new Dictionary<string, string>();
            // OpenSubKey uses the registry view of the running process. If the key is not found,
            // the method returns null instead of a dictionary.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REG_OS_PATH))
            {
                if (registryKey == null)
                {
                    return null;
                }
                object displayVersion = registryKey.GetValue(REG_DISPLAY_VERSION);
                object build = registryKey.GetValue(REG_BUILD);
                object ubrVersion = registryKey.GetValue(REG_UBR);
                // Version is the build joined with UBR. CurrentBuild 19045 and UBR 3803 give
                // "19045.3803". Without UBR only "19045" is kept, and a missing build with a UBR
                // yields ".3803".
                string osVer = build != null ? build.ToString() : "";
                if (ubrVersion != null)
                {
                    osVer += string.Format(".{0}", ubrVersion);
                }

                // Missing values become empty strings, so a returned dictionary always holds both
                // REG_DISPLAY_VERSION and REG_BUILD.
                osVersion[REG_DISPLAY_VERSION] = displayVersion != null ? displayVersion.ToString() : "";
                osVersion[REG_BUILD] = osVer;
            }
            return osVersion;
        }

        /// <summary>
        /// ログイン最終情報を取得する
        /// </summary>
        /// <returns>ログイン最終情報（UTC形式）</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private Tuple<string, DateTime> GetLastLoginInfoFromWMI()
        {
            try
            {
                SelectQuery query = new SelectQuery("SELECT * FROM Win32_NetworkLoginProfile WHERE LastLogon IS NOT NULL");
                List<Tuple<string, DateTime>> networkLoginUserInfos = new List<Tuple<string, DateTime>>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection result = searcher.Get())
                {
                    foreach (ManagementObject mo in result)
                    {
                        DateTime lastLoginDate = ManagementDateTimeConverter.ToDateTime(mo["LastLogon"].ToString());
                        string userName = mo["Name"].ToString();
                        networkLoginUserInfos.Add(new Tuple<string, DateTime>(userName, lastLoginDate.ToUniversalTime()));
                    }
                }

                networkLoginUserInfos.Sort((a, b) => b.Item2.CompareTo(a.Item2));

                if (networkLoginUserInfos.Count > 0)
                {
                    return networkLoginUserInfos[0];
                }

                return null;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ログイン最終情報を取得する（DBから）
        /// </summary>
        /// <returns>ログイン最終情報（UTC形式）</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private Tuple<string, DateTime?> GetLastLoginInfoFromDB()
        {
            // The database file path and password come from SystemEnvironment and the app
            // configuration. The using block disposes the manager on every return path, including
            // the early null return.
            using (LiteDbManager liteDbManager = new LiteDbManager(dbfilePath: SystemEnvironment.GetSystemDbFileFullName(), password: AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                IEnumerable<LastLogonInfo> lastLogonInfo = liteDbManager.FindAll<LastLogonInfo>();
                // Count() enumerates the result only to test whether it is empty. First() then
                // takes the first stored record, and no sorting by logon time is done here.
                if (lastLogonInfo == null || lastLogonInfo.Count() == 0)
                {
                    return null;
                }
                LastLogonInfo lastLoginInfo = lastLogonInfo.First();
                return new Tuple<string, DateTime?>(lastLoginInfo.UserName, lastLoginInfo.LastLogonTime);
            }
        }

        /// <summary>
        /// ログイン最終ユーザを取得する
        /// </summary>
        /// <returns>ログイン最終ユーザ</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private string GetLastLoginUser()
        {
            using (RegistryKey wow64Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey registryKey = wow64Key.OpenSubKey(REG_LOGIN_PATH))
            {
                if (registryKey == null)
                {
                    return "";
                }

                object lastLoginUser = registryKey.GetValue(REG_LAST_LOGIN_USER);
                return ((lastLoginUser != null) ? lastLoginUser.ToString() : "");
            }
        }

        /// <summary>
        ///  最終シャットダウン日時を取得する
        /// </summary>
        /// <returns> 最終シャットダウン日時（UTC形式）</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private DateTime? GetUtctLastShutDownTime()
        {
            // A missing key or a missing ShutdownTime value gives null, which RunCollect turns
            // into a null LastShutdownTime.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REG_WINDOWS_PATH))
            {
                if (registryKey == null)
                {
                    return null;
                }
                object shutdownTimeObj = registryKey.GetValue(REG_SHUTDOWN_TIME);
                if (shutdownTimeObj == null)
                {
                    return null;
                }

                // The value must be binary data, or the cast throws. Its first 8 bytes are read as
                // an Int64 in machine byte order, counting 100-nanosecond units since 1601-01-01,
                // the FILETIME epoch.
                long shutdownTime = BitConverter.ToInt64((byte[])shutdownTimeObj, 0);
                DateTime startTimeE1601 = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Local);
                // FILETIME units and DateTime ticks are both 100 ns, so AddTicks adds the value
                // directly. For example, 864,000,000,000 ticks (one day) give 1601-01-02 00:00:00.
                // The base carries DateTimeKind.Local, and the result is returned without
                // ToUniversalTime.
                DateTime shutdownTimeDatetime = startTimeE1601.AddTicks(shutdownTime);

                return shutdownTimeDatetime;
            }
        }

        /// <summary>
        /// 最終ログイン時間を取得する
        /// </summary>
        /// <param name="username">ユーザ名</param>
        /// <returns>最終ログイン時間</returns>
        /// <exception cref="">正しい情報が取得できない場合は、例外をスローする</exception>
        private DateTime? GetUtcLastLoginDateFromWMI(string username)
        {
            try
            {
                DateTime? utcLoginDate = null;
                //ログオンユーザー名称の「\」は特殊文字のため、置換処理を実施
                if (username.IndexOf(@"\") >= 0 && username.IndexOf(@"\\") < 0)
                {
                    username = username.Replace(@"\", @"\\");
                }
                username = username.Replace("'", @"\'");
                string query = string.Format(@"SELECT Name, LastLogon FROM Win32_NetworkLoginProfile WHERE Name = '{0}'", username);

                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                {
                    foreach (ManagementObject managementBaseObject in managementObjectCollection)
                    {
                        if (managementBaseObject["LastLogon"] != null)
                        {
                            string dateTimeString = managementBaseObject["LastLogon"].ToString();
                            string timeDifferenceString = string.Empty;
                            Match match = Regex.Match(dateTimeString, @"[+-]\d+");

                            if (match.Success)
                            {
                                timeDifferenceString = match.Value;
                            }
                            // ex.15:47:54.188
                            int pointIdxOfMilliseconds = dateTimeString.IndexOf(".");
                            if (pointIdxOfMilliseconds >= 0)
                            {
                                dateTimeString = dateTimeString.Substring(0, pointIdxOfMilliseconds);
                            }

                            //時刻情報をDateTimeの形式に変換
                            DateTime loginDateTime = DateTime.MinValue;
                            if (!DateTime.TryParseExact(dateTimeString, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out loginDateTime))
                            {
                                break;
                            }

                            //タイムゾーン情報をDateTimeの形式に変換
                            int timeDifference = 0;
                            if (!Int32.TryParse(timeDifferenceString, out timeDifference))
                            {
                                break;
                            }
                            TimeSpan jstTimeDifference = new TimeSpan(0, timeDifference, 0);

                            DateTimeOffset jstLoginDateTime = new DateTimeOffset(loginDateTime, jstTimeDifference);
                            utcLoginDate = jstLoginDateTime.UtcDateTime;
                            break;
                        }
                    }
                }
                return utcLoginDate;
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
