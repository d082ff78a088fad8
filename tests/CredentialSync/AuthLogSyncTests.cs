/*
 * Checks AuthLogSync.StartSync against an AuthDataFolder and its store. Comma-separated records in
 * authLog.txt are parsed, consecutive failures of one user are merged, records go to the store's
 * authlog file, and records the server refuses are kept in authLogList.txt for the next run. A tag
 * file marks the last record already handled, so earlier lines are skipped.
 */
using System.IO;
using System.Linq;
using HTCredentialSyncService;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.CredentialSync
{
    public class AuthLogSyncTests
    {
        private const string User1 = "S-1-5-21-7-1001";
        private const string User2 = "S-1-5-21-7-1002";

        [Fact]
        public void StartSync_MergesFailuresSendsAndKeepsWhatTheServerRefused()
        {
            using (var auth = new AuthDataFolder())
            {
                auth.AddUser(User1, 10, 1001);
                auth.AddUser(User2, 10, 1002);
                auth.StoreUserOnServer(10, 1001);   // the server refuses records of 1002, which it does not know
                // Traced through the run: u1 and u2 are failures with the same code E01, so they
                // arrive as one record u2 with count 2. u3 (E02) and the success u4 are sent with
                // 1 each. "not a record" and the unknown SID are not sent. u5 of User2 is refused
                // and kept.
                File.WriteAllLines(auth.InFolder("authLog.txt"), new[]
                {
                    $"2026/12/13 09:00:00,{User1},u1,0,face,E01,1,0.1",
                    $"2026/12/13 09:00:10,{User1},u2,0,face,E01,1,0.2",
                    $"2026/12/13 09:00:20,{User1},u3,0,face,E02,1,0.3",
                    "not a record",
                    $"2026/12/13 09:00:30,{User1},u4,1,face,,1,0.9",
                    $"2026/12/13 09:05:00,{User2},u5,0,face,E01,1,0.4",
                    "2026/12/13 09:06:00,S-1-5-21-7-9999,u6,1,face,,1,0.8",
                });

                Assert.True(new AuthLogSync().StartSync());

                var sent = File.ReadAllLines(Path.Combine(auth.Store, "authlog", "C10.txt")).Select(l => l.Split(',')).ToList();
                Assert.Equal(new[] { "u2", "u3", "u4" }, sent.Select(s => s[2]));
                Assert.Equal(new[] { "2", "1", "1" }, sent.Select(s => s[3]));
                // The log is emptied, not deleted.
                Assert.Equal("", File.ReadAllText(auth.InFolder("authLog.txt")));
                Assert.Equal(new[] { $"2026/12/13 09:05:00,{User2},u5,0,face,E01,1,0.4" }, File.ReadAllLines(auth.InFolder("authLogList.txt")));

                // Once the server knows the user, the next run sends the kept record and the list is gone.
                auth.StoreUserOnServer(10, 1002);
                // The kept u5 is appended after the earlier records, and the list file is deleted
                // once nothing is left in it.
                Assert.True(new AuthLogSync().StartSync());
                Assert.Equal("u5", File.ReadAllLines(Path.Combine(auth.Store, "authlog", "C10.txt")).Last().Split(',')[2]);
                Assert.False(File.Exists(auth.InFolder("authLogList.txt")));
            }
        }

        [Fact]
        public void StartSync_TagFileCutsTheLogUpToTheTaggedRecord()
        {
            using (var auth = new AuthDataFolder())
            {
                auth.AddUser(User1, 10, 1001);
                auth.StoreUserOnServer(10, 1001);
                File.WriteAllLines(auth.InFolder("authLog.txt"), new[]
                {
                    $"2026/12/13 09:00:00,{User1},u1,1,face,,1,0.9",
                    $"2026/12/13 09:01:00,{User1},u2,1,face,,1,0.9",
                    $"2026/12/13 09:02:00,{User1},u3,1,face,,1,0.9",
                });
                // The tag names u2 by time, SID and name. Records up to and including it are
                // skipped, so only u3 is sent, and the tag file is then removed.
                File.WriteAllText(auth.InFolder("authLogTag.txt"), $"2026/12/13 09:01:00,{User1},u2");

                Assert.True(new AuthLogSync().StartSync());

                Assert.Equal(new[] { "u3" }, File.ReadAllLines(Path.Combine(auth.Store, "authlog", "C10.txt")).Select(l => l.Split(',')[2]));
                Assert.False(File.Exists(auth.InFolder("authLogTag.txt")));
            }
        }
    }
}
