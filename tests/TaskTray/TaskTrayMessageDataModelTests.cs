/*
 * Checks the task tray's MessageDataModel over notices inserted straight into a fresh system
 * database: which notices a user sees, how they page, and how the hidden and new flags are
 * written. GetData takes a page index, a page size, a site id, a SID and whether to list hidden
 * notices; GetTotalCount takes the last three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Models;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.TaskTray
{
    public class TaskTrayMessageDataModelTests
    {
        private const string Sid = "S-1-5-21-8-1001";
        /// <summary>
        /// One model per test instance; the constructor below empties the database first.
        /// </summary>
        private readonly MessageDataModel _model = new MessageDataModel();

        public TaskTrayMessageDataModelTests()
        {
            TestSystemDb.UseFresh();
        }

        /// <summary>
        /// Inserts the notices in order and returns their new ids as longs, used to build the
        /// updates.
        /// </summary>
        private static List<long> Store(params InfoMessage[] messages)
        {
            using (var db = TestSystemDb.Open())
            {
                return messages.Select(m => (long)db.Insert(m)).ToList();
            }
        }

        /// <summary>
        /// ReceiveDate sets the sort order: fewer minutes ago means newer and earlier in the list.
        /// </summary>
        private static InfoMessage Notice(string title, int minutesAgo, int siteId = 10, string sid = Sid) =>
            new InfoMessage { Title = title, SiteId = siteId, Sid = sid, ReceiveDate = DateTime.Now.AddMinutes(-minutesAgo), IsNew = true };

        [Fact]
        public void GetData_PagesNewestFirstWithinTheUsersLiveNotices()
        {
            var notices = Enumerable.Range(1, 12).Select(i => Notice("n" + i, i)).ToList();
            notices.Add(Notice("other site", 0, siteId: 20));
            notices.Add(Notice("other user", 0, sid: "S-other"));
            var deleted = Notice("deleted", 0); deleted.IsDeleted = true; notices.Add(deleted);
            // The other site, the other SID, the deleted notice, tomorrow's start and yesterday's
            // end are all left out. The notice ending today stays in whatever the time of day,
            // giving 12 + 1 = 13.
            var future = Notice("future", 0); future.StartDate = DateTime.Today.AddDays(1); notices.Add(future);
            var expired = Notice("expired", 0); expired.EndDate = DateTime.Today.AddDays(-1); notices.Add(expired);
            var endsToday = Notice("ends today", 30); endsToday.EndDate = DateTime.Today.AddHours(10); notices.Add(endsToday);
            Store(notices.ToArray());

            Assert.Equal(13, _model.GetTotalCount(10, Sid, false));
            Assert.Equal(new[] { "n1", "n2", "n3", "n4", "n5", "n6", "n7", "n8", "n9", "n10" }, _model.GetData(0, 10, 10, Sid, false).Select(m => m.Title));
            // Page 1 holds items 11 to 13; ends today sorts last because, received 30 minutes ago,
            // it is older than n12 at 12.
            Assert.Equal(new[] { "n11", "n12", "ends today" }, _model.GetData(1, 10, 10, Sid, false).Select(m => m.Title));
            Assert.Empty(_model.GetData(2, 10, 10, Sid, false));
            // A page size above the total returns all 13.
            Assert.Equal(13, _model.GetData(0, 100, 10, Sid, false).Count);
        }

        [Fact]
        public void HiddenFlags_AreStoredByUpdateAndShownOnlyInTheHiddenList()
        {
            var ids = Store(Notice("a", 1), Notice("b", 2), Notice("c", 3));

            // Id 999 matches no row, so only two flags are stored and 2 is returned.
            Assert.Equal(2, _model.UpdateHiddenFlag(new List<InfoMessage>
            {
                new InfoMessage { Id = ids[0], Hidden = true },
                new InfoMessage { Id = ids[1], Hidden = true },
                new InfoMessage { Id = 999, Hidden = true },
            }));
            Assert.Equal(new[] { "c" }, _model.GetData(0, 10, 10, Sid, false).Select(m => m.Title));
            var hidden = _model.GetData(0, 10, 10, Sid, true);
            Assert.Equal(new[] { "a", "b" }, hidden.Select(m => m.Title));
            // Rows from the hidden list carry the stored flag in OldHidden, with Hidden cleared.
            Assert.All(hidden, m => Assert.True(m.OldHidden && !m.Hidden));
            Assert.Equal(2, _model.GetTotalCount(10, Sid, true));

            // Un-hiding a leaves a and c visible, hence the total of 2.
            Assert.Equal(1, _model.UpdateHidden(new InfoMessage { Id = ids[0], Hidden = false }));
            Assert.Equal(0, _model.UpdateHidden(new InfoMessage { Id = 999 }));
            Assert.Equal(2, _model.GetTotalCount(10, Sid, false));
            Assert.Throws<ArgumentNullException>(() => _model.UpdateHiddenFlag(null));
        }

        [Fact]
        public void UpdateNewFlag_MarksTheNoticeRead()
        {
            var ids = Store(Notice("a", 1));

            // Only IsNew is written; the Title in the argument is ignored, as the next assertions
            // show.
            Assert.Equal(1, _model.UpdateNewFlag(new InfoMessage { Id = ids[0], IsNew = false, Title = "ignored" }));
            var stored = _model.GetData(0, 10, 10, Sid, false).Single();
            Assert.False(stored.IsNew);
            Assert.Equal("a", stored.Title);
            // An unknown id updates nothing and returns 0.
            Assert.Equal(0, _model.UpdateNewFlag(new InfoMessage { Id = 999 }));
        }
    }
}
