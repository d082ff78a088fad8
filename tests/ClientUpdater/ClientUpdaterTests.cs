using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MIROVIA.BrareNor.ClientUpdater.Features;
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.DB;
using MIROVIA.BrareNor.ClientUpdater.Models;
using MIROVIA.BrareNor.ClientUpdater.Notification;
using MIROVIA.BrareNor.ClientUpdater.Security;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using Microsoft.Win32;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.ClientUpdater
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor and Dispose run once around
    /// every single test.
    /// </summary>
    public class ClientUpdaterTests : IDisposable
    {
        /// <summary>
        /// Writing under HKEY_LOCAL_MACHINE needs the rights to change that hive, so these tests
        /// need them too.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string BundleKey = UninstallPath + @"\{suite-tests-bundle}";
        /// <summary>
        /// The folder's settings are pointed at each test's own server through WriteSettings.
        /// </summary>
        private readonly AuthDataFolder _auth = new AuthDataFolder(startServer: false);

        public ClientUpdaterTests()
        {
            TestSystemDb.UseFresh();
        }

        public void Dispose()
        {
            // The false argument avoids an exception when the key is missing. That happens in
            // tests that never call Install and in the test that already deleted the key itself.
            Registry.LocalMachine.DeleteSubKeyTree(BundleKey, false);
            _auth.Dispose();
        }

        /// <summary>
        /// Fakes an installed bundle: a multi-string BundleUpgradeCode holding the fixed upgrade
        /// code, and a DisplayVersion that the checker compares with the latest version, as the
        /// asserts below show.
        /// </summary>
        private static void Install(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(BundleKey))
            {
                key.SetValue("BundleUpgradeCode", new[] { "{AF5D4913-6FB7-4E18-B7FB-1AE88777158A}" }, RegistryValueKind.MultiString);
                key.SetValue("DisplayVersion", version);
            }
        }

        /// <summary>
        /// The server ignores the request and always answers 200 with the JSON encrypted under
        /// RESPONSE_AES_PASSWORD from the config.
        /// </summary>
        private AesTestServer UpdateInfoServer(string json) => new AesTestServer((request, body) =>
            (200, AesTestServer.Encrypt(Encoding.UTF8.GetBytes(json), AppCommonConfig.GetValue("RESPONSE_AES_PASSWORD"))));

        [Fact]
        public async Task UpdateChecker_AsksTheServerAndComparesWithTheInstalledVersion()
        {
            Install("1.2.3");
            using (var server = UpdateInfoServer("{\"latest_version\":\"1.3.0\",\"installer_url\":\"http://127.0.0.1/setup.exe\",\"hash_value\":\"AB12\",\"notify_interval_days\":3}"))
            {
                // The request asserted below is this base path followed by the query
                // "?pid=/user/get_client_update_info".
                _auth.WriteSettings(new Uri(server.BaseUrl).Authority, "/web_api/v1/");

                // Passing null means there is no cached info, so the server is asked.
                var result = await new UpdateChecker().CheckForUpdateAsync(null);

                Assert.Equal("/web_api/v1/?pid=/user/get_client_update_info", Assert.Single(server.Requests));
                Assert.True(result.IsCheckSuccess);
                // Installed 1.2.3 is older than the latest 1.3.0, so an update is needed.
                Assert.True(result.IsNeedUpdate);
                Assert.Equal("http://127.0.0.1/setup.exe", result.InstallerUrl);
                Assert.Equal(3, result.NotifyIntervalDays);
            }
        }

        [Fact]
        public async Task UpdateChecker_CachedInfoNeedsNoServerAndFailuresEndAsFailedCheck()
        {
            Install("1.3.0");
            var cached = new CachedUpdateInfo { LatestVersion = "1.3.0", InstallerUrl = "http://x/setup.exe", HashValue = "AB", NotifyIntervalDays = 2 };
            // No server settings have been written yet, so this result comes from the cached info
            // alone. Installed 1.3.0 equals the cached 1.3.0, so no update is needed.
            var upToDate = await new UpdateChecker().CheckForUpdateAsync(cached);
            Assert.True(upToDate.IsCheckSuccess);
            Assert.False(upToDate.IsNeedUpdate);

            // Server without an interval: the configured NOTIFY_INTERVAL_DAYS is used; no hash: the check fails.
            using (var server = UpdateInfoServer("{\"latest_version\":\"1.4.0\",\"installer_url\":\"http://x/setup.exe\"}"))
            {
                _auth.WriteSettings(new Uri(server.BaseUrl).Authority, "/web_api/v1/");
                var noHash = await new UpdateChecker().CheckForUpdateAsync(null);
                Assert.False(noHash.IsCheckSuccess);
                // 1.4.0 is newer than 1.3.0, so the update is still flagged even though the check
                // fails.
                Assert.True(noHash.IsNeedUpdate);
                Assert.Equal(7, noHash.NotifyIntervalDays);
            }

            // Here the key exists, so DeleteSubKeyTree without false does not throw. Without the
            // key there is no installed version, and even valid cached info gives a failed check.
            Registry.LocalMachine.DeleteSubKeyTree(BundleKey);
            var notInstalled = await new UpdateChecker().CheckForUpdateAsync(cached);
            Assert.False(notInstalled.IsCheckSuccess);
        }

        [Fact]
        public void Cache_AndNotifyInterval_ArePerUser()
        {
            var repository = new CachedUpdateInfoRepository();
            Assert.Null(repository.GetCachedUpdateInfo("S-1-5-21-9-1"));
            // Upsert returns 1 both when it inserts and when it replaces the row for the same SID.
            // The second call wins, so 1.4.0 is read back.
            Assert.Equal(1, repository.Upsert("S-1-5-21-9-1", "1.3.0", "http://x/setup.exe", "AB", 3));
            Assert.Equal(1, repository.Upsert("S-1-5-21-9-1", "1.4.0", "http://x/setup2.exe", "CD", 5));
            var cached = repository.GetCachedUpdateInfo("S-1-5-21-9-1");
            Assert.Equal("1.4.0", cached.LatestVersion);
            Assert.Equal(DateTime.UtcNow.Date, cached.UpdateDateUtc.ToUniversalTime().Date);
            Assert.Null(repository.GetCachedUpdateInfo("S-1-5-21-9-2"));

            // No notification has been recorded for this SID yet, so any interval counts as
            // elapsed.
            Assert.True(IntervalController.IsIntervalElapsed("S-1-5-21-9-1", 7));
            IntervalController.UpdateLastNotifyDateTime("S-1-5-21-9-1");
            // Right after recording a notification, 1 day has not passed but 0 days has. The
            // record is per SID, so the second user is unaffected.
            Assert.False(IntervalController.IsIntervalElapsed("S-1-5-21-9-1", 1));
            Assert.True(IntervalController.IsIntervalElapsed("S-1-5-21-9-1", 0));
            Assert.True(IntervalController.IsIntervalElapsed("S-1-5-21-9-2", 1));
        }

        [Fact]
        public void Download_SavesTheInstallerUnderItsNameAndTheHashDecides()
        {
            var installer = Encoding.UTF8.GetBytes("installer bytes");
            string hash;
            using (var sha = SHA256.Create()) { hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", ""); }
            var destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(destination);

            // The server returns the installer bytes for any path ending in setup.exe and 404 for
            // everything else.
            using (var server = new AesTestServer((request, body) => request.Url.AbsolutePath.EndsWith("setup.exe") ? (200, installer) : (404, new byte[0])))
            {
                _auth.WriteSettings("127.0.0.1:1");
                // The download goes to the URL passed in, not to the host in the settings.
                Assert.True(new SlLegacyDownloader().DownloadInstaller(server.BaseUrl + "setup.exe", destination, out string path));
                // The file is saved under INSTALLER_FILE_NAME from the config, not under the URL's
                // "setup.exe".
                Assert.Equal(Path.Combine(destination, AppCommonConfig.GetValue("INSTALLER_FILE_NAME")), path);
                Assert.True(HashChecker.IsSameHashValue(path, hash));
                Assert.False(HashChecker.IsSameHashValue(path, hash.ToLowerInvariant()));

                // A 404 makes the download return false with a null path.
                Assert.False(new SlLegacyDownloader().DownloadInstaller(server.BaseUrl + "missing.exe", destination, out string missing));
                Assert.Null(missing);
            }
        }
    }
}
