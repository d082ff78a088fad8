/*
 * Exercises the service-side data models against a freshly emptied system database. Each test
 * writes through a model (SystemSettingModel, SendLogModel, MessageDataModel), then checks the
 * result either by asking the model or by reopening the database with TestSystemDb.Open. Setup
 * rows are inserted straight through LiteDbManager before the model is created, so the model sees
 * only what the test seeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.DataHub
{
    public class DataHubModelTests
    {
        private const string Sid = "S-1-5-21-5-1001";

        /// <summary>
        /// xUnit builds a new instance for every test, so the database files are deleted before
        /// each one and row counts start from zero.
        /// </summary>
        public DataHubModelTests()
        {
            TestSystemDb.UseFresh();
        }

        /// <summary>
        /// Builds a received notice whose text is derived from its id; start and end stay null
        /// unless given, and the due counts below treat a null bound as open.
        /// </summary>
        private static Message Notice(long id, string title, DateTime? start = null, DateTime? end = null) =>
            new Message { MessageId = id, MessageTitle = title, MessageText = "body " + id, StartDate = start, EndDate = end };

        [Fact]
        public void SystemSetting_InstallStateIsWrittenThenOverwritten()
        {
            var model = new SystemSettingModel();
            // Upsert returns 1 both for the first write and for the overwrite of the same name;
            // the row count below shows the second call replaces the row rather than adding one.
            Assert.Equal(1, model.Upsert("InstallState", InstallState.Beginning.ToString()));
            Assert.Equal(1, model.Upsert("InstallState", InstallState.End.ToString()));
            // A whitespace-only name is rejected with ArgumentNullException, not just a null one.
            Assert.Throws<ArgumentNullException>(() => model.Upsert(" ", "x"));

            using (var db = TestSystemDb.Open())
            {
                Assert.Equal("End", db.FindOne<SystemSetting>(s => s.Name == "InstallState").Value);
                Assert.Equal(1, db.Count<SystemSetting>(s => true));
            }
        }

        [Fact]
        public void SendLog_TodayCountsAsSentOnlyWithStatus0Or2500_AndOldLogsAreRemoved()
        {
            var today = DateTime.Today;
            using (var db = TestSystemDb.Open())
            {
                // Three logs: Sid today with 2500, another SID today with 3999, and Sid yesterday
                // with 0 and an UpdateTime four years back, so only the last is old enough for the
                // cleanup at the end.
                db.Insert(new SendLog { Sid = Sid, SendDate = today, StatusCode = 2500, UpdateTime = DateTime.Now });
                db.Insert(new SendLog { Sid = "S-other", SendDate = today, StatusCode = 3999, UpdateTime = DateTime.Now });
                db.Insert(new SendLog { Sid = Sid, SendDate = today.AddDays(-1), StatusCode = 0, UpdateTime = today.AddYears(-4) });
            }
            var model = new SendLogModel();

            Assert.True(model.IsSendProcessExecuted(Sid, today));
            Assert.False(model.IsSendProcessExecuted("S-other", today));
            // Status 0 counts as sent just as 2500 does; the check is per SID and per send date,
            // so a day with no log returns false.
            Assert.True(model.IsSendProcessExecuted(Sid, today.AddDays(-1)));
            Assert.False(model.IsSendProcessExecuted(Sid, today.AddDays(-2)));
            Assert.Throws<ArgumentNullException>(() => model.IsSendProcessExecuted("", today));

            // The cutoff is compared with UpdateTime, not SendDate: only yesterday's log goes,
            // which turns the earlier true for yesterday into false.
            Assert.Equal(1, model.DeleteLogsOlderThanDate(today.AddYears(-3)));
            Assert.False(model.IsSendProcessExecuted(Sid, today.AddDays(-1)));
        }

        [Fact]
        public void MessageUpsert_InsertsUpdatesMarksDeletedAndCountsDueNotices()
        {
            var model = new MessageDataModel();
            // Notices 1 (no dates) and 4 (started yesterday, ends today) are inside their window,
            // while 2 starts in three days and 3 ended yesterday, so due is 2 and all four are
            // inserted.
            model.Upsert(new List<Message>
            {
                Notice(1, "Maintenance"),
                Notice(2, "Holiday", DateTime.Today.AddDays(3)),            // not yet due
                Notice(3, "Old", null, DateTime.Today.AddDays(-1)),          // no longer due
                Notice(4, "Survey", DateTime.Today.AddDays(-1), DateTime.Today),
            }, 10, Sid, 1001, out int due, out int inserted, out int updated, out int deleted);
            Assert.Equal((2, 4, 0, 0), (due, inserted, updated, deleted));

            // 1 unchanged except trailing blanks, 2 changed, 3 and 4 gone, 5 new.
            model.Upsert(new List<Message>
            {
                Notice(1, "Maintenance  "),
                Notice(2, "Holiday moved", DateTime.Today.AddDays(3)),
                Notice(5, "New"),
            }, 10, Sid, 1001, out due, out inserted, out updated, out deleted);
            // Notice 1 differs only by trailing blanks and is not counted as updated, 2 is
            // updated, 5 is inserted and is the one due notice, and 3 and 4 are missing from the
            // list and marked deleted, giving (1, 1, 1, 2).
            Assert.Equal((1, 1, 1, 2), (due, inserted, updated, deleted));

            using (var db = TestSystemDb.Open())
            {
                // Deleted notices stay stored with IsDeleted set rather than being removed, so all
                // five ids are present.
                var stored = db.Find<InfoMessage>(m => m.Sid == Sid).ToDictionary(m => m.MessageId);
                // The stored title keeps the earlier value because the blank-padded copy was not
                // written.
                Assert.Equal("Maintenance", stored[1].Title);
                Assert.Equal("Holiday moved", stored[2].Title);
                Assert.True(stored[3].IsDeleted && stored[4].IsDeleted);
                Assert.True(stored[5].IsNew && !stored[5].Hidden);
                // SiteId comes from the second Upsert argument, not from the Message.
                Assert.Equal(10, stored[5].SiteId);
            }

            // A null list changes nothing; an empty list marks every live notice deleted.
            model.Upsert(null, 10, Sid, 1001, out due, out inserted, out updated, out deleted);
            Assert.Equal((0, 0, 0, 0), (due, inserted, updated, deleted));
            model.Upsert(new List<Message>(), 10, Sid, 1001, out due, out inserted, out updated, out deleted);
            // The live notices here are 1, 2 and 5, hence 3 deletions; 3 and 4 were already
            // deleted and are not counted again.
            Assert.Equal((0, 0, 0, 3), (due, inserted, updated, deleted));

            // A deleted notice that is sent again unchanged is shown again.
            model.Upsert(new List<Message> { Notice(1, "Maintenance") }, 10, Sid, 1001, out due, out inserted, out updated, out deleted);
            // Bringing back a deleted notice unchanged counts as one update; due stays 0 although
            // notice 1 has no dates, so in these cases due has followed only inserted notices.
            Assert.Equal((0, 0, 1, 0), (due, inserted, updated, deleted));
            using (var db = TestSystemDb.Open())
            {
                Assert.False(db.FindOne<InfoMessage>(m => m.Sid == Sid && m.MessageId == 1).IsDeleted);
            }
            // An empty SID is rejected even when the list is empty.
            Assert.Throws<ArgumentNullException>(() => model.Upsert(new List<Message>(), 10, "", 1001, out due, out inserted, out updated, out deleted));
        }

        [Fact]
        public void MessageDeleteLogsOlderThanDate_RemovesNoticesUpdatedBeforeTheDate()
        {
            using (var db = TestSystemDb.Open())
            {
                // Only the first notice has an UpdateTime before the three-year cutoff, so it
                // alone is removed and notice 2 is the single row left.
                db.Insert(new InfoMessage { MessageId = 1, Sid = Sid, UpdateTime = DateTime.Today.AddYears(-4) });
                db.Insert(new InfoMessage { MessageId = 2, Sid = Sid, UpdateTime = DateTime.Today });
            }

            Assert.Equal(1, new MessageDataModel().DeleteLogsOlderThanDate(DateTime.Today.AddYears(-3)));

            using (var db = TestSystemDb.Open())
            {
                Assert.Equal(2, db.FindAll<InfoMessage>().Single().MessageId);
            }
        }
    }
}
