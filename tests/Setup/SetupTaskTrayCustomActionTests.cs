/*
 * Runs the installer's Uninstall with a product registered under HKLM and checks which items it
 * removes. The Start menu shortcut named after the product and the per-user data folder must go,
 * while the system database and log folders must remain. Writing to HKLM and to the common Start
 * menu needs administrator rights.
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using MIROVIA.BrareNor.SystemInformation.Common;
using Microsoft.Win32;
using SetupTaskTrayCustomAction;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.Setup
{
    public class SetupTaskTrayCustomActionTests
    {
        [Fact]
        public void Uninstall_RemovesShortcutAndDataFoldersButKeepsSystemDbAndLogs()
        {
            TestConfig.Use();
            const string productKey = @"Software\SuiteTestsMaker\SuiteTestsProduct";
            // The shortcut below is named after this ProductName value, stored under the
            // manufacturer and product key that the installer parameters name.
            using (var key = Registry.LocalMachine.CreateSubKey(productKey)) { key.SetValue("ProductName", "DataHub [Suite]"); }
            var startMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu);
            var shortcut = Path.Combine(startMenu, "DataHub [Suite].lnk");
            File.WriteAllText(shortcut, "");
            // A folder named like a user SID with a file inside, so the removal has to handle a
            // non-empty folder.
            var userFolder = Path.Combine(SystemEnvironment.GetApplicationDataFolderFullName(), "S-1-5-21-13-1001");
            Directory.CreateDirectory(userFolder);
            File.WriteAllText(Path.Combine(userFolder, "htSysInfo.json"), "{}");
            var dbFolder = SystemEnvironment.GetSystemDbFolderFullName();
            var logFolder = SystemEnvironment.GetLogFolderFullName();

            var installer = new CustomInstaller { Context = new InstallContext() };
            installer.Context.Parameters["manufacturer"] = "SuiteTestsMaker";
            installer.Context.Parameters["productName"] = "SuiteTestsProduct";
            installer.Context.Parameters["dir"] = Path.GetTempPath();
            installer.Uninstall(new Hashtable());

            Assert.False(File.Exists(shortcut));
            Assert.False(Directory.Exists(userFolder));
            Assert.True(Directory.Exists(dbFolder));
            Assert.True(Directory.Exists(logFolder));
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SuiteTestsMaker");
        }
    }
}
