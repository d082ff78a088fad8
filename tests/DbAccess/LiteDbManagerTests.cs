/*
 * Runs LiteDbManager's basic operations and its transactions against a password-protected database
 * file, reopening the file to check what persisted. Each test instance gets its own file name in
 * the temp folder, and xUnit calls Dispose after the test to delete it.
 */
using System;
using System.IO;
using System.Linq;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using Xunit;

namespace Suite.Tests.DbAccess
{
    public class LiteDbManagerTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "suite-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose() => File.Delete(_file);

        [Fact]
        public void InsertFindUpdateCountDelete_OnAPasswordProtectedFile()
        {
            using (var db = new LiteDbManager(_file, "secret"))
            {
                // Insert returns the new id; the tests compare it as a long and pass it back to
                // Delete.
                var id = db.Insert(new SendLog { Sid = "S-1", StatusCode = 0, UpdateTime = DateTime.Now });
                // InsertList returns the number of rows written.
                Assert.Equal(2, db.InsertList(new[] { new SendLog { Sid = "S-2", StatusCode = 500 }, new SendLog { Sid = "S-2", StatusCode = 2500 } }));

                var log = db.FindOne<SendLog>(l => l.Id == (long)id);
                Assert.Equal("S-1", log.Sid);
                log.Reason = "changed";
                Assert.True(db.Update(log));
                Assert.Equal("changed", db.FindOne<SendLog>(l => l.Id == (long)id).Reason);
                Assert.Equal(2, db.UpdateList(db.Find<SendLog>(l => l.Sid == "S-2").ToList()));

                Assert.Equal(2, db.Count<SendLog>(l => l.Sid == "S-2"));
                Assert.True(db.Delete<SendLog>(id));
                // Deleting the same id a second time returns false rather than throwing.
                Assert.False(db.Delete<SendLog>(id));
                // A fractional id is rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => db.Delete<SendLog>(1.5));
                // After this only the S-2 row with status 2500 remains, which DeleteAll then
                // removes.
                Assert.Equal(1, db.DeleteMany<SendLog>(l => l.StatusCode == 500));
                Assert.Single(db.FindAll<SendLog>());
                Assert.Equal(1, db.DeleteAll<SendLog>());
            }

            // The file is closed by now; reopening it with a different password must fail on the
            // first read.
            Assert.ThrowsAny<Exception>(() => new LiteDbManager(_file, "other password").Count<SendLog>(l => true));
        }

        [Fact]
        public void Transaction_RollbackDropsAndCommitKeeps()
        {
            using (var db = new LiteDbManager(_file, "secret"))
            {
                Assert.True(db.BeginTransaction());
                db.Insert(new SystemSetting { Name = "InstallState", Value = "Beginning" });
                // Rollback discards the insert made since BeginTransaction, so the collection
                // stays empty.
                Assert.True(db.Rollback());
                Assert.Equal(0, db.Count<SystemSetting>(s => true));

                Assert.True(db.BeginTransaction());
                db.Insert(new SystemSetting { Name = "InstallState", Value = "End" });
                Assert.True(db.Commit());
            }

            // Reopening shows the committed row reached the file.
            using (var db = new LiteDbManager(_file, "secret"))
            {
                Assert.Equal("End", db.FindOne<SystemSetting>(s => s.Name == "InstallState").Value);
            }
        }
    }
}
