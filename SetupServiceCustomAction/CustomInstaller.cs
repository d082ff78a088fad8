namespace SetupServiceCustomAction
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using MIROVIA.BrareNor.SystemInformation.Common;
    using MIROVIA.BrareNor.SystemInformation.Common.Logger;

    /// <summary>
    /// Installer custom action that sets up the Windows service.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        /// <summary>
        /// Service description struct required for calling native Win32 API (advapi32.dll).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SERVICE_DESCRIPTION
        {
            /// <summary>
            /// The service description.
            /// </summary>
            public string lpDescription;
        }

        /// <summary>
        /// P/Invoke the DLL used to change a service configuration.
        /// </summary>
        /// <param name="hService">The handle of the service.</param>
        /// <param name="dwInfoLevel">The service information level.</param>
        /// <param name="lpInfo">The service information.</param>
        /// <returns>True if succeded, otherwise false.</returns>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ChangeServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr lpInfo);

        #region Installer Members

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomInstaller"/> class.
        /// </summary>
        public CustomInstaller()
        {
            // Naming the log after the assembly keeps this installer's log file apart from the
            // service's.
            LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;
        }

        /// <summary>
        /// Overrides the Install method.
        /// </summary>
        /// <param name="stateSaver">The state saver.</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        /// <summary>
        /// Overrides the Commit method to do it's own stuff
        /// </summary>
        /// <param name="savedState">The saved state.</param>
        public override void Commit(IDictionary savedState)
        {
            try
            {
                base.Commit(savedState);

                // "dir" must be passed as a custom action parameter. If it is absent, Path.Combine
                // throws on the null and the commit fails.
                var assemblyFolder = Context.Parameters["dir"];

                var configPath = Path.Combine(assemblyFolder, CONFIG_NAME);
                // The settings are encrypted before the service is installed and started, so the
                // service first reads the protected file.
                ProtectConfig(configPath);

                var exePath = Path.Combine(assemblyFolder, EXE_NAME);
                InstallService(SERVICE_NAME, exePath);
                // EnableService, StartService and OverwriteDiscription rely on the service that
                // InstallService registered, so these steps must keep this order.
                EnableService(SERVICE_NAME);
                StartService(SERVICE_NAME);

                // The description text is built from this setup assembly's attributes, not from
                // the service executable.
                var discription = GetDiscriptionFromAssembly();
                OverwriteDiscription(discription);
            }
            catch (Exception ex)
            {
                // The failure is logged before rethrowing so the setup log keeps the details when
                // the installer aborts.
                WriteMessage("An error occurred during commit.", ex);
                throw;
            }
        }

        /// <summary>
        /// Overrides the Rollback method.
        /// </summary>
        /// <param name="savedState">The saved state.</param>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// Overrides the Uninstall method to do it's own stuff
        /// </summary>
        /// <param name="savedState">The saved state.</param>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);

                var exePath = Path.Combine(Context.Parameters["dir"], EXE_NAME);

                // The service is stopped before the executable is asked to unregister it.
                StopService(SERVICE_NAME);
                UninstallService(SERVICE_NAME, exePath);
            }
            catch (Exception ex)
            {
                WriteMessage("An error occurred during uninstall.", ex);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Writes a message to the logs.
        /// </summary>
        /// <param name="text">The text.</param>
        private void WriteMessage(string text)
        {
            WriteMessage(text, null);
        }

        /// <summary>
        /// Writes a message to the logs.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="ex">The exception.</param>
        private void WriteMessage(string text, Exception ex)
        {
            Context.LogMessage(text);
            if (ex != null)
            {
                var sb = new StringBuilder();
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
        /// Enrypt the custom configuration file.
        /// </summary>
        /// <param name="configPath">The configuration path.</param>
        private void ProtectConfig(string configPath)
        {
            // A missing configuration file is skipped without error, so the commit goes on
            // unencrypted.
            if (!File.Exists(configPath))
            {
                return;
            }

            const string ProviderName = "DataProtectionConfigurationProvider";

            var configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = configPath;

            var configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            // The section is cast with "as", so a non-appSettings section would give null here and
            // throw on the next line.
            var settings = configuration.GetSection("appSettings") as AppSettingsSection;
            // Protecting only when not yet protected keeps reinstalls from encrypting twice.
            // DataProtectionConfigurationProvider uses DPAPI, so the file can be decrypted only on
            // this machine.
            if (!settings.SectionInformation.IsProtected)
            {
                settings.SectionInformation.ProtectSection(ProviderName);
            }

            // Save runs even when nothing changed, which rewrites the file unchanged.
            configuration.Save();
        }

        /// <summary>
        /// Flags whether specified service exists or not.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>Returns true if specified service exists, otherwise returns false.</returns>
        private bool IsServiceExists(string serviceName)
        {
            // Names are compared exactly, case-sensitively, against every installed service.
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// Install the specified service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="exePath">The EXE path.</param>
        private void InstallService(string serviceName, string exePath)
        {
            // When the service is already registered, the executable is not run again, which keeps
            // a repeat commit idempotent.
            if (this.IsServiceExists(serviceName))
            {
                return;
            }

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = exePath;
            // The executable is expected to register itself when given "install". Its exit code is
            // not checked, so a failed registration shows up only in the later existence checks.
            startInfo.Arguments = "install";
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Uninstall the specified service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="exePath">The EXE path.</param>
        private void UninstallService(string serviceName, string exePath)
        {
            if (!this.IsServiceExists(serviceName))
            {
                return;
            }

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = exePath;
            startInfo.Arguments = "uninstall";
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Starts the specified service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        private void StartService(string serviceName)
        {
            if (!this.IsServiceExists(serviceName))
            {
                return;
            }

            using (var serviceController = new ServiceController(serviceName))
            {
                serviceController.Refresh();
                // Start is called only from Stopped. A service that is starting or paused is left
                // as it is, and Start does not wait for Running.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    serviceController.Start();
                }
            }
        }

        /// <summary>
        /// Stops the specified service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        private void StopService(string serviceName)
        {
            if (!this.IsServiceExists(serviceName))
            {
                return;
            }

            using (var serviceController = new ServiceController(serviceName))
            {
                serviceController.Refresh();
                // Stop is called only from Running and waits for Stopped, so the uninstall below
                // runs only once the service has stopped.
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        /// <summary>
        /// Enables the specified service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        private void EnableService(string serviceName)
        {
            if (!this.IsServiceExists(serviceName))
            {
                return;
            }

            // The name is quoted in case it has spaces, and sc.exe requires "start=" to be one
            // token followed by the value.
            var args = "config \"" + serviceName + "\" start= auto";

            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            try
            {
                process.WaitForExit();
            }
            finally
            {
                // Start can return null when no new process is started, so disposal is
                // null-conditional here, but WaitForExit above would already throw in that case.
                process?.Dispose();
            }
        }

        /// <summary>
        /// Gets the discription from assembly.
        /// </summary>
        /// <returns>The product name followed by the assembly description.</returns>
        private string GetDiscriptionFromAssembly()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Index [0] throws when the attribute is missing, so both AssemblyProduct and
            // AssemblyDescription must be set on this assembly.
            var productName = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
            var assemblyDescription = ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;

            // For example, a product "Data Hub" and a description "Service" give "Data Hub
            // Service".
            return string.Format("{0} {1}", productName, assemblyDescription);
        }

        /// <summary>
        /// Overwrites the service discription.
        /// </summary>
        /// <param name="discription">The service discription.</param>
        private void OverwriteDiscription(string discription)
        {
            using (ServiceController sc = new ServiceController(SERVICE_NAME))
            {
                IntPtr hServiceConfigDesc = IntPtr.Zero;
                try
                {
                    // The handle comes from the controller and stays valid only while the using
                    // block keeps it open, so the native call must happen inside it.
                    var hService = sc.ServiceHandle.DangerousGetHandle();

                    SERVICE_DESCRIPTION sd = new SERVICE_DESCRIPTION();
                    sd.lpDescription = discription;

                    // The struct holds a single string pointer, so this unmanaged block has
                    // pointer size and StructureToPtr writes a separately allocated copy of the
                    // string into it. DestroyStructure frees that copy and the block itself is
                    // released below.
                    hServiceConfigDesc = Marshal.AllocHGlobal(Marshal.SizeOf(sd));
                    Marshal.StructureToPtr(sd, hServiceConfigDesc, false);

                    // An info level of 1 tells ChangeServiceConfig2 to read lpInfo as a
                    // SERVICE_DESCRIPTION.
                    const uint SERVICE_CONFIG_DESCRIPTION = 0x00000001;
                    // A false return is logged and does not throw, so a missing description never
                    // fails the commit.
                    if (!ChangeServiceConfig2(hService, SERVICE_CONFIG_DESCRIPTION, hServiceConfigDesc))
                    {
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
                    if (hServiceConfigDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(hServiceConfigDesc);
                    }
                }

            }
        }

        /// <summary>
        /// Service constants.
        /// </summary>
        private const string CONFIG_NAME = "App.Common.config";
        private const string SERVICE_NAME = "HTDataHubService";
        private const string EXE_NAME = "HTDataHubService.exe";
    }
}
