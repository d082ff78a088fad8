/*
 * Runs as a setup custom action that adds a Start-menu shortcut and starts the tray app on commit,
 * and cleans up on uninstall. Commit builds a product name, stores it in the registry under HKLM,
 * names the shortcut after it, encrypts appSettings in the installed config, and launches the tray
 * app for a single logged-on user. Before uninstall, running tray instances are told to exit or
 * are killed. Uninstall then reads the stored name back rather than rebuilding it, so the shortcut
 * can be removed only if Commit stored it. Uninstall also deletes most of the data folder.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using MIROVIA.BrareNor.SystemInformation.Common.Communication;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using MIROVIA.BrareNor.SystemInformation.Common;
using Logger = MIROVIA.BrareNor.SystemInformation.Common.Logger;
using Microsoft.VisualBasic.FileIO;
using AuthLib;
using System.Security.Principal;
using IWshRuntimeLibrary;
using System.Globalization;


namespace SetupTaskTrayCustomAction
{
    /// <summary>
    /// RunInstaller(true) lets the install tooling find and run this Installer subclass.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        private const string RESOURCES_SUB_KEY = "00001";
        private const string CONFIG_NAME = "App.Common.config";
        private const string APP_EXE_NAME = "HTSystemInformation.TaskTray.exe";
        private const string ICON_FILE_NAME = "ic_logo.ico";

        public CustomInstaller()
        {
            // Sets the logger's file name to this assembly's name.
            Logger.LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        public override void Commit(IDictionary savedState)
        {
            try
            {
                base.Commit(savedState);
                var startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
                // The name can come back empty or null if both the settings lookup and the
                // productName parameter yield nothing.
                var productName = GetProductNameFromFenrafenConfig();
                // Stored before the shortcut is made, because Uninstall finds the shortcut only
                // through this stored value.
                this.CacheProductName(productName);
                this.CreateShortcut(productName, startMenuFolder);

                // 保護ファイル
                var installPath = Context.Parameters["dir"];
                // Path.Combine accepts "dir" with or without a trailing backslash.
                var configFilePath = Path.Combine(installPath, CONFIG_NAME);
                this.ProtectConfig(configFilePath);

                // TaskTray起動
                var exePath = Path.Combine(installPath, APP_EXE_NAME);
                // Launches only when exactly one distinct user is logged on and has no running
                // instance.
                this.StartProcess(exePath);
            }
            catch (Exception ex)
            {
                this.WriteMessage("An error occurred during commit.", ex);
                // Rethrown after logging so the failure still reaches the installer's caller.
                throw;
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);
                // This is null if Commit never stored a name, and DeleteShortcut then does
                // nothing.
                var productName = this.RetrieveCachedProductName();
                this.DeleteShortcut(productName, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));

                // データフォルダ配下のフォルダをすべて消す ただしシステムDBフォルダとログフォルダは削除しない
                foreach (var directory in Directory.GetDirectories(SystemEnvironment.GetApplicationDataFolderFullName(), "*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // This is an ordinal string comparison, so a folder is kept only if
                    // SystemEnvironment spells its path exactly as Directory.GetDirectories
                    // returns it.
                    if (directory == SystemEnvironment.GetSystemDbFolderFullName()
                        || directory == SystemEnvironment.GetLogFolderFullName())
                    {
                        continue;
                    }

                    this.DeleteDirectory(directory);
                }
            }
            catch (Exception ex)
            {
                this.WriteMessage("An error occurred during uninstall.", ex);
                throw;
            }
        }

        private void WriteMessage(string text)
        {
            this.WriteMessage(text, null);
        }

        /// <summary>
        /// Logs the text, then the exception message and stack trace. Only one level of
        /// InnerException is included, set off by a dashed line.
        /// </summary>
        private void WriteMessage(string text, Exception ex)
        {
            Context.LogMessage(text);

            if (ex != null)
            {
                var exText = new System.Text.StringBuilder();
                exText.AppendLine(ex.Message);
                exText.AppendLine(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    exText.AppendLine(@"------------------------");
                    exText.AppendLine(ex.InnerException.Message);
                    exText.AppendLine(ex.InnerException.StackTrace);
                }

                Context.LogMessage(exText.ToString());
            }
        }

        private void ProtectConfig(string configPath)
        {
            // A missing config file is skipped without any error.
            if (!File.Exists(configPath))
            {
                return;
            }

            // 読み取った暗号化されていない設定ファイルを保護ファイル（暗号化ファイル）に更新する
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap()
            {
                ExeConfigFilename = configPath
            }, ConfigurationUserLevel.None);

            // The section is encrypted in place with the DPAPI provider if it is not already
            // protected.
            var section = config.GetSection("appSettings") as AppSettingsSection;
            if (!section.SectionInformation.IsProtected)
            {
                section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
            }

            // Saved on every call, even when the section was already protected.
            config.Save();
        }

        private void CreateShortcut(string productName, string folderPath)
        {
            // Declared outside the try so the finally block can release whichever COM objects were
            // created.
            WshShell shell = null;
            IWshShortcut shortcut = null;
            try
            {
                var filePath = Path.Combine(folderPath, productName + ".lnk");
                shell = new WshShell();
                shortcut = shell.CreateShortcut(filePath);

                // Trims the trailing backslash so WorkingDirectory has none: for example,
                // "C:\App\" becomes "C:\App".
                var installPath = Context.Parameters["dir"].TrimEnd('\\');
                var exePath = Path.Combine(installPath, APP_EXE_NAME);
                shortcut.TargetPath = exePath;
                shortcut.IconLocation = Path.Combine(installPath, ICON_FILE_NAME);
                shortcut.WorkingDirectory = installPath;
                shortcut.Save();
            }
            finally
            {
                if (shortcut != null)
                {
                    // FinalReleaseComObject frees the COM object at once instead of waiting for
                    // garbage collection.
                    Marshal.FinalReleaseComObject(shortcut);
                }

                if (shell != null)
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }

        private void DeleteShortcut(string productName, string folderPath)
        {
            // Without a stored name the shortcut path can't be rebuilt, so nothing is deleted;
            // File.Delete itself does not throw for a missing file.
            if (string.IsNullOrEmpty(productName))
            {
                return;
            }

            File.Delete(Path.Combine(folderPath, productName + ".lnk"));
        }

        private void DeleteDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            // The folder is deleted permanently, bypassing the recycle bin, and a dialog appears
            // only if an error occurs.
            FileSystem.DeleteDirectory(dirPath, UIOption.OnlyErrorDialogs, RecycleOption.DeletePermanently, UICancelOption.DoNothing);
        }

        /// <summary>
        /// Runs before Uninstall, so tray instances are stopped before their data folders are
        /// deleted.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            // アプリタスクトレイアプリを終了
            this.StopProcess(APP_EXE_NAME);
        }

        private void StartProcess(string exePath)
        {
            var processName = Path.GetFileNameWithoutExtension(exePath);
            var logonUserSids = SessionUtils.GetLogonUserSids();
            // Distinct on User treats several sessions of one user as a single user. For example,
            // two sessions of the same user still launch, while two different users launch
            // nothing.
            if (logonUserSids == null
                || logonUserSids.Length == 0
                || logonUserSids.Select(u => u.User).Distinct().Count() != 1)
            {
                // ユーザーセッションが存在しないまたは複数存在する場合は起動しない
                return;
            }

            // All entries share the same user here, so the first one stands for all of them.
            var logonUserSid = logonUserSids[0];
            if (this.IsAppRunning(processName, logonUserSid))
            {
                return;
            }

            UserSessionProcess.Launch(exePath);
        }

        /// <summary>
        /// 実行ユーザーと同一の稼働中アプリが存在するか確認
        /// </summary>
        public bool IsAppRunning(string processName, WindowsIdentity logonUser)
        {
            var processes = Process.GetProcessesByName(processName);
            if (processes == null || processes.Length == 0)
            {
                return false;
            }

            var isRunning = false;
            foreach (var item in processes)
            {
                // Compares SID strings. When GetUserFromProcess returns null, the comparison is
                // null against a string, so that process never counts as a match.
                if (SessionUtils.GetUserFromProcess(item)?.User.ToString() == logonUser.User.ToString())
                {
                    isRunning = true;
                    break;
                }
            }

            return isRunning;
        }

        private void StopProcess(string exeName)
        {
            // GetProcessesByName expects the name without ".exe".
            var processName = Path.GetFileNameWithoutExtension(exeName);
            var processes = Process.GetProcessesByName(processName);
            if (processes == null || processes.Length == 0)
            {
                return;
            }

            foreach (var processItem in processes)
            {
                try
                {
                    var user = SessionUtils.GetUserFromProcess(processItem);
                    // Without an owner SID there is no pipe name to reach, so the process is
                    // killed directly.
                    if (user == null)
                    {
                        // attempt to kill
                        processItem.Kill();
                        continue;
                    }

                    // The pipe name is the owner's SID string. "Exit" is sent with a 3-second
                    // connect timeout and no retries, and any exception falls through to Kill.
                    var client = new NamedPipeClient(user.User.ToString()) { ConnectTimeout = 3000, RetryCount = 0, RetryInterval = 0 };
                    client.SendMessage("Exit");
                }
                catch
                {
                    // attempt to kill
                    processItem.Kill();
                }
            }
        }

        private string GetProductNameFromFenrafenConfig()
        {
            var productName = string.Empty;
            try
            {
                // Any exception from the settings lookup falls back to the installer's productName
                // parameter.
                productName = DeskTopTimerecorder.Entity.I18n.GetProductName(Settings.getConfig(false), RESOURCES_SUB_KEY);
            }
            catch
            {
                productName = Context.Parameters["productName"];
            }

            if (!string.IsNullOrEmpty(productName))
            {
                // For example, "Foo" becomes "DataHub [Foo]", while an empty or null name is
                // returned unchanged.
                productName = string.Format(CultureInfo.CurrentCulture, "DataHub [{0}]", productName);
            }
            return productName;
        }

        private void CacheProductName(string productName)
        {
            // A null path means the manufacturer or productName parameter is missing, and then
            // nothing is stored.
            var key = this.GetRegProductPath();
            if (key == null)
            {
                return;
            }

            // CreateSubKey opens the key if it exists and creates it otherwise, overwriting any
            // earlier ProductName value.
            using (var reg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
            {
                reg.SetValue("ProductName", productName);
            }
        }

        private string RetrieveCachedProductName()
        {
            var key = this.GetRegProductPath();
            if (key == null)
            {
                return null;
            }

            // OpenSubKey returns null for a missing key, and a missing value casts to null.
            using (var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
            {
                if (reg != null)
                {
                    return (string)reg.GetValue("ProductName");
                }
                else
                {
                    return null;
                }
            }
        }

        private string GetRegProductPath()
        {
            var manu = Context.Parameters["manufacturer"];
            var prod = Context.Parameters["productName"];
            if (string.IsNullOrWhiteSpace(manu) || string.IsNullOrWhiteSpace(prod))
            {
                return null;
            }

            // For example, manufacturer "M" and productName "P" give "Software\M\P". This uses the
            // raw parameter, not the formatted product name.
            return $"Software\\{manu}\\{prod}";
        }
    }
}
