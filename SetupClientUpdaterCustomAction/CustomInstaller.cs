/*
 * Runs as an installer custom action. After files are committed, it encrypts the appSettings
 * section of the shared config and registers the updater service by running the service exe with
 * "install". It then sets the service to start automatically through sc.exe, starts it, and
 * replaces its description with text read from this assembly through the Win32
 * ChangeServiceConfig2 call. On removal, OnBeforeUninstall first kills running notifier processes;
 * Uninstall then stops and unregisters the service and deletes the top-level folders under the
 * application data folder, except the system database and log folders. Failures in Commit or
 * Uninstall are logged with stack traces and rethrown to the installer host.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;
using MIROVIA.BrareNor.SystemInformation.Common;
using System.Runtime.InteropServices;

namespace SetupClientUpdaterCustomAction
{
    /// <summary>
    /// RunInstaller(true) marks this class as the installer to invoke when the assembly is
    /// processed by installer tooling.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        /// <summary>
        /// Combined with installDir; ProtectConfig returns without error when this file is absent.
        /// </summary>
        private const string COMMON_CONFIG_NAME = "App.Common.config";
        /// <summary>
        /// Every existence check compares against this name, so it has to equal the name the exe
        /// registers; otherwise enable, start, stop and uninstall are all skipped.
        /// </summary>
        private const string SERVICE_NAME = "HTClientUpdaterService";
        private const string SERVICE_EXE_NAME = "HTClientUpdaterService.exe";
        /// <summary>
        /// StopProcess strips the extension, since process names are matched without ".exe".
        /// </summary>
        private const string NOTIFY_APP_EXE_NAME = "HTClientUpdater.Notifier.exe";
        // ChangeServiceConfig2 の定義
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ChangeServiceConfig2(
            IntPtr hService,
            uint dwInfoLevel,
            IntPtr lpInfo);

        /// <summary>
        /// Only defers to the base class; all setup work happens in Commit, once the files are in
        /// place.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            try
            {
                // The base commit runs first, so the custom steps below operate on an already
                // committed installation.
                base.Commit(savedState);
                // installDir must be supplied as a custom action parameter; a missing value is
                // null and Path.Combine throws, which lands in the catch below.
                var installDir = Context.Parameters["installDir"];
                var commonConfigPath = Path.Combine(installDir, COMMON_CONFIG_NAME);
                var serviceExePath = Path.Combine(installDir, SERVICE_EXE_NAME);
                // 保護された構成セクションを暗号化する
                ProtectConfig(commonConfigPath);
                // サービスをインストールする
                InstallService(SERVICE_NAME, serviceExePath);
                // サービスを有効化する
                EnableService(SERVICE_NAME);
                // サービスを起動する
                StartService(SERVICE_NAME);
                // 詳細説明を上書きする
                var discription = GetDiscriptionFromAssembly();
                // Runs last because it needs a handle to the service, which exists only after
                // InstallService.
                OverwriteDiscription(discription);
            }
            catch (Exception ex)
            {
                WriteMessage("An error occurred during commit.", ex);
                // Rethrown after logging so the failure reaches the installer instead of being
                // swallowed.
                throw;
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);
                // Uses the same installDir parameter as Commit.
                var serviceExePath = Path.Combine(Context.Parameters["installDir"], SERVICE_EXE_NAME);
                // サービスを停止する
                StopService(SERVICE_NAME);
                // サービスをアンインストールする
                UninstallService(SERVICE_NAME, serviceExePath);
                // 一時データフォルダーを削除する
                var dirs = Directory.GetDirectories(SystemEnvironment.GetApplicationDataFolderFullName(), "*",
                    System.IO.SearchOption.TopDirectoryOnly);
                // Paths are compared with plain string equality, so an excluded folder is kept
                // only when the helper returns it spelled exactly as GetDirectories does.
                foreach (var dir in dirs)
                {
                    if (dir == SystemEnvironment.GetSystemDbFolderFullName()
                        || dir == SystemEnvironment.GetLogFolderFullName())
                    {
                        continue;
                    }
                    // Each remaining folder is removed permanently, not sent to the recycle bin.
                    DeleteDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                WriteMessage("An error occurred during uninstall.", ex);
                throw;
            }
        }

        private void WriteMessage(string text)
        {
            WriteMessage(text, null);
        }

        /// <summary>
        /// Logs the text, then the exception's message and stack trace plus one level of inner
        /// exception; deeper inner exceptions are not written.
        /// </summary>
        private void WriteMessage(string text, Exception ex)
        {
            Context.LogMessage(text);
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    sb.AppendLine("------------------------");
                    sb.AppendLine(ex.InnerException.Message);
                    sb.AppendLine(ex.InnerException.StackTrace);
                }
                Context.LogMessage(sb.ToString());
            }
        }

        /// <summary>
        /// Encrypts appSettings in place with the DPAPI-based provider; a section that is already
        /// protected is left as it is.
        /// </summary>
        private void ProtectConfig(string configPath)
        {
            if (!System.IO.File.Exists(configPath))
            {
                return;
            }

            // 構成ファイルの構成を読み込む
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            // 構成されたセクションを取得する。
            var appSettingsSection = config.GetSection("appSettings") as AppSettingsSection;
            // セクションが保護されていない場合
            if (!appSettingsSection.SectionInformation.IsProtected)
            {
                // DataProtectionConfigurationProvider を使用して暗号化する
                appSettingsSection.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
            }
            // Saves in both cases, including when nothing was changed.
            config.Save();
        }

        /// <summary>
        /// Enumerates all installed services on every call; the name match is exact and
        /// case-sensitive.
        /// </summary>
        private bool IsServiceExists(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// Skips registration when the service already exists, so running Commit again does not
        /// re-register it.
        /// </summary>
        private void InstallService(string serviceName, string exePath)
        {
            if (IsServiceExists(serviceName)) return;
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "install",
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            // Blocks with no timeout until the exe exits; its exit code is not inspected.
            using (var proc = Process.Start(startInfo))
            {
                proc.WaitForExit();
            }
        }

        private void UninstallService(string serviceName, string exePath)
        {
            if (!IsServiceExists(serviceName)) return;
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "uninstall",
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using (var proc = Process.Start(startInfo))
            {
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// Starts only from Stopped and returns without waiting for Running, so a service in a
        /// pending state is left alone.
        /// </summary>
        private void StartService(string serviceName)
        {
            if (!IsServiceExists(serviceName)) return;
            using (var service = new ServiceController(serviceName))
            {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
            }
        }

        /// <summary>
        /// Only a Running service is stopped; StartPending or Paused services are not touched.
        /// </summary>
        private void StopService(string serviceName)
        {
            if (!IsServiceExists(serviceName)) return;
            using (var service = new ServiceController(serviceName))
            {
                service.Refresh();
                // Waits for Stopped, so the unregister call that follows runs only once the service
                // no longer holds its files.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        /// <summary>
        /// The space after "start=" is required by sc.exe's argument syntax; without it the command
        /// is rejected.
        /// </summary>
        private void EnableService(string serviceName)
        {
            if (!IsServiceExists(serviceName)) return;
            var command = $"config \"{serviceName}\" start= auto";
            using (var proc = Process.Start(
                new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = command,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
            {
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// Kills the notifier before Uninstall runs, so its executable is no longer running while
        /// the service is removed.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            StopProcess(NOTIFY_APP_EXE_NAME);
        }

        /// <summary>
        /// A folder that does not exist is skipped without error.
        /// </summary>
        private void DeleteDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                return;
            }
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(dirPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
        }

        /// <summary>
        /// Kills every process whose name matches, with no graceful shutdown; no matches means
        /// nothing happens.
        /// </summary>
        private void StopProcess(string exeName)
        {
            var exeProceses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName));
            if (exeProceses == null || exeProceses.Length == 0)
            {
                return;
            }
            foreach (var pro in exeProceses)
            {
                pro.Kill();
            }
        }

        /// <summary>
        /// Reads the first Product and Description attributes of this custom action assembly; if
        /// either attribute is missing, indexing [0] throws. For product "A" and description "B"
        /// the result is "A B".
        /// </summary>
        private string GetDiscriptionFromAssembly()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var product = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
            var description = ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
            return $"{product} {description}";
        }

        // 構造体。サービスの記述。
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SERVICE_DESCRIPTION
        {
            /// <summary>
            /// Marshalled as a pointer to a string, matching the native SERVICE_DESCRIPTION layout
            /// of a single string field.
            /// </summary>
            public string lpDescription;
        }

        // 詳細説明を上書きする。
        private void OverwriteDiscription(string discription)
        {
            // Reading ServiceHandle opens the service by name, so this throws if the service was
            // not registered.
            using (var sc = new ServiceController(SERVICE_NAME))
            {
                IntPtr hServiceConfigDesc = IntPtr.Zero; // 初期化
                try
                {
                    IntPtr hService = sc.ServiceHandle.DangerousGetHandle(); // サービスのハンドルを取得

                    var desc = new SERVICE_DESCRIPTION { lpDescription = discription };

                    // The struct holds a string pointer, so StructureToPtr allocates native memory
                    // for the text; DestroyStructure frees it, and the struct block is freed below
                    // with FreeHGlobal.
                    hServiceConfigDesc = Marshal.AllocHGlobal(Marshal.SizeOf(desc));
                    Marshal.StructureToPtr(desc, hServiceConfigDesc, false);

                    // Info level 1 tells ChangeServiceConfig2 that lpInfo points to a
                    // SERVICE_DESCRIPTION.
                    const uint SERVICE_CONFIG_DESCRIPTION = 1;
                    if (!ChangeServiceConfig2(hService, SERVICE_CONFIG_DESCRIPTION, hServiceConfigDesc))
                    {
                        // A failed update is only logged; Commit continues and the install
                        // succeeds.
                        WriteMessage("Failed to update the service description.");
                    }
                    Marshal.DestroyStructure(hServiceConfigDesc, typeof(SERVICE_DESCRIPTION));
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Frees only when the allocation above was reached, so an exception before it
                    // leaves nothing to free.
                    if (hServiceConfigDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(hServiceConfigDesc);
                    }
                }
            }
        }
    }
}
