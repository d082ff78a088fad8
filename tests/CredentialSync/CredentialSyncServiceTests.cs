/*
 * Drives CredentialSyncService through its non-public timerCallback and serviceSyncCredential
 * methods against an AuthDataFolder. A tick copies each user's usr file into the store as
 * users/C<n>/U<m>.xml, sends the auth log and leaves no sync.lock behind. A sync.lock in one
 * user's folder turns the result into NG without stopping the other users, an unreachable server
 * gives NETWORK_ERROR, and a missing config_app.xml skips the run and writes an error log.
 */
using System.IO;
using System.Reflection;
using HTCredentialSyncService;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.CredentialSync
{
    public class CredentialSyncServiceTests
    {
        /// <summary>
        /// Finds non-public instance methods by name, so renaming them breaks these tests.
        /// Exceptions come back wrapped in TargetInvocationException.
        /// </summary>
        private static object Invoke(CredentialSyncService service, string method, params object[] args) =>
            typeof(CredentialSyncService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);

        [Fact]
        public void TimerTick_SendsEveryUsersFileAndTheAuthLog()
        {
            using (var auth = new AuthDataFolder())
            {
                auth.AddUser("S-1-5-21-7-1001", 10, 1001);
                auth.AddUser("S-1-5-21-7-2001", 20, 2001);
                File.WriteAllLines(auth.InFolder("authLog.txt"), new[] { "2026/12/13 09:00:00,S-1-5-21-7-1001,u1,1,face,,1,0.9" });
                auth.StoreUserOnServer(10, 1001);

                // The timer callback is called with a null state, as a single tick.
                Invoke(new CredentialSyncService(), "timerCallback", new object[] { null });

                // The store copy has exactly the content of the user's usr/usr file.
                Assert.Equal(File.ReadAllText(auth.InFolder("S-1-5-21-7-1001/usr/usr")), File.ReadAllText(Path.Combine(auth.Store, "users", "C10", "U1001.xml")));
                Assert.True(File.Exists(Path.Combine(auth.Store, "users", "C20", "U2001.xml")));
                Assert.Contains(",u1,", File.ReadAllText(Path.Combine(auth.Store, "authlog", "C10.txt")));
                Assert.False(File.Exists(auth.InFolder("sync.lock")));
            }
        }

        [Fact]
        public void Sync_LockedFolderCountsNgAndUnreachableServerNetworkError()
        {
            using (var auth = new AuthDataFolder())
            {
                auth.AddUser("S-1-5-21-7-1001", 10, 1001);
                auth.AddUser("S-1-5-21-7-1002", 10, 1002);
                var service = new CredentialSyncService();

                // The locked user 1002 is not sent and the run reports NG, but user 1001 is still
                // sent. Once the lock is deleted, the next run reports OK.
                File.WriteAllText(auth.InFolder("S-1-5-21-7-1002/sync.lock"), "");
                Assert.Equal("NG", Invoke(service, "serviceSyncCredential").ToString());
                File.Delete(auth.InFolder("S-1-5-21-7-1002/sync.lock"));
                Assert.True(File.Exists(Path.Combine(auth.Store, "users", "C10", "U1001.xml")));
                Assert.False(File.Exists(Path.Combine(auth.Store, "users", "C10", "U1002.xml")));

                Assert.Equal("OK", Invoke(service, "serviceSyncCredential").ToString());

                // Nothing listens on the free port, so the run reports NETWORK_ERROR.
                auth.WriteSettings($"127.0.0.1:{AesTestServer.FreePort()}");
                Assert.Equal("NETWORK_ERROR", Invoke(service, "serviceSyncCredential").ToString());
            }
        }

        [Fact]
        public void TimerTick_WithoutSettingsFile_SkipsTheRunAndLogsIt()
        {
            using (var auth = new AuthDataFolder())
            {
                auth.AddUser("S-1-5-21-7-1001", 10, 1001);
                // Without config_app.xml nothing reaches the store, and exactly one error log file
                // names the failure.
                File.Delete(auth.InFolder("config_app.xml"));

                Invoke(new CredentialSyncService(), "timerCallback", new object[] { null });

                Assert.False(Directory.Exists(Path.Combine(auth.Store, "users")));
                var errorLog = Directory.GetFiles(auth.InFolder("ErrorLog"));
                Assert.Contains("Failed to load configuration files.", File.ReadAllText(Assert.Single(errorLog)));
            }
        }
    }
}
