/*
 * Synchronises the locally stored notices (InfoMessage rows) for one site and user identifier with
 * the list received from the web API, and purges old rows. Upsert loads all rows for that pair. It
 * rewrites rows that changed or were revived, inserts new ones, and marks rows missing from the
 * received list as deleted instead of removing them. HasChanged decides whether an existing row
 * needs rewriting. Each operation opens its own LiteDbManager on the system database file and
 * writes inside a transaction when one could be started, so soft-deleted rows stay until
 * DeleteLogsOlderThanDate removes them by UpdateTime.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using System;
using System.Collections.Generic;
using System.Linq;
using static MIROVIA.BrareNor.SystemInformation.Common.SystemEnvironment;
using static MIROVIA.BrareNor.SystemInformation.Common.Configuration.AppCommonConfig;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models
{
    internal class MessageDataModel
    {
        /// <summary>
        /// Removes every InfoMessage whose UpdateTime is strictly earlier than date, whether or not
        /// it is marked deleted. Returns the number removed, or 0 when a started transaction fails
        /// to commit; any exception is rethrown after a rollback attempt.
        /// </summary>
        internal int DeleteLogsOlderThanDate(DateTime date)
        {
            int rtn = 0;
            using (var db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                // BeginTransaction reports whether a transaction was opened; commit and rollback
                // are attempted only in that case.
                var transaction = db.BeginTransaction();
                try
                {
                    rtn = db.DeleteMany<InfoMessage>(r => r.UpdateTime < date);
                    if (transaction && !db.Commit())
                    {
                        rtn = 0;
                    }
                }
                catch
                {
                    if (transaction && db.Rollback())
                    {
                        rtn = 0;
                    }
                    throw;
                }
            }
            return rtn;
        }

        /// <summary>
        /// notificationCount is the subset of inserts whose date window contains today, and all
        /// four counts are reset to 0 if the commit fails. A null list does nothing, but an empty
        /// list soft-deletes every live row of the site and user.
        /// </summary>
        internal void Upsert(List<Message> messages, int siteid, string uid, int userId, out int notificationCount, out int insertCount, out int updateCount, out int deleteCount)
        {
            notificationCount = 0;
            insertCount = 0;
            updateCount = 0;
            deleteCount = 0;
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentNullException("uid");
            }
            if (messages == null)
            {
                return;
            }
            using (var db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                var transaction = db.BeginTransaction();
                // One timestamp for the whole batch, so every row written in this call shares the
                // same ReceiveDate/UpdateTime.
                var nowDateTime = DateTime.Now;
                try
                {
                    var dbRecords = db.Find<InfoMessage>(r => r.SiteId == siteid && r.Sid == uid);
                    // Built from the rows as loaded, before the loop: live rows whose MessageId is
                    // absent from the received list. Rows matched in the loop never land here, so
                    // no row is both updated and soft-deleted.
                    List<InfoMessage> deletes = dbRecords
                                                .Where(d => 
                                                {
                                                    return !d.IsDeleted && !messages.Any(m => m.MessageId == d.MessageId);
                                                })
                                                .ToList();

                    foreach (var msg in messages)
                    {
                        var dbRecord = dbRecords.FirstOrDefault(r => r.MessageId == msg.MessageId && r.SiteId == siteid && r.Sid == uid);
                        if (dbRecord != null)//update
                        {
                            // A notice that was marked deleted and is received again is revived,
                            // even with unchanged content.
                            if (HasChanged(dbRecord, msg) || dbRecord.IsDeleted)
                            {
                                dbRecord.Title = msg.MessageTitle;
                                dbRecord.Body = msg.MessageText;
                                dbRecord.StartDate = msg.StartDate;
                                dbRecord.EndDate = msg.EndDate;
                                dbRecord.IsDeleted = false;
                                dbRecord.UpdateTime = nowDateTime;     //update
                                // Counted only when Update reports success; unchanged live rows
                                // are skipped and not counted.
                                if (db.Update(dbRecord))
                                {
                                    updateCount++;
                                }
                            }
                        }
                        else //insert 
                        {
                            InfoMessage m = new InfoMessage
                            {
                                MessageId = msg.MessageId,
                                SiteId = siteid,
                                Sid = uid,
                                UserId = userId,
                                Title = msg.MessageTitle,
                                Body = msg.MessageText,
                                StartDate = msg.StartDate,
                                EndDate = msg.EndDate,
                                Hidden = false,
                                IsNew = true,
                                IsDeleted = false,
                                ReceiveDate = nowDateTime,
                                UpdateTime = nowDateTime
                            };
                            db.Insert(m);
                            insertCount++;

                            //通知対象数
                            var isNotification =
                                (m.StartDate == null || m.StartDate <= DateTime.Today) && (m.EndDate == null || DateTime.Today <= m.EndDate);
                            if (isNotification)
                            {
                                notificationCount++;
                            }
                        }
                    }
                    //userid,siteidに該当する既存DBレコードでWebAPI未発信のものは削除扱いとする
                    foreach (var d in deletes)
                    {
                        // The row is kept and its UpdateTime set, so DeleteLogsOlderThanDate
                        // purges it later, measured from this time.
                        d.IsDeleted = true;//PCは削除扱いとする
                        d.UpdateTime = nowDateTime;
                        if (db.Update(d))
                        {
                            deleteCount++;
                        }
                    }
                    if (transaction && !db.Commit())
                    {
                        notificationCount = 0;
                        insertCount = 0;
                        updateCount = 0;
                        deleteCount = 0;
                    }
                }
                catch
                {
                    // Counts are cleared only if the rollback succeeds; the exception is rethrown
                    // either way.
                    if (transaction && db.Rollback())
                    {
                        notificationCount = 0;
                        insertCount = 0;
                        updateCount = 0;
                        deleteCount = 0;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// True when title, body, start date or end date differs; dates compare exactly. Title and
        /// body count as changed only if they differ both as stored and after
        /// StringUtils.TrimEndAfterLastCharacter on each side, so differences removed by that trim
        /// are ignored. Two nulls are equal; one null against a value is a change.
        /// </summary>
        private bool HasChanged(InfoMessage dbRec, Message recvData)
        {
            if (recvData == null && dbRec == null)    return false;
            if (recvData != null && dbRec == null)    return true;
            if (recvData == null && dbRec != null)    return true;
            else
            {
                if (recvData.MessageTitle != dbRec.Title
                    && StringUtils.TrimEndAfterLastCharacter(recvData.MessageTitle) != StringUtils.TrimEndAfterLastCharacter(dbRec.Title)
                    )
                {
                    return true;
                }
                if (recvData.MessageText != dbRec.Body
                    && StringUtils.TrimEndAfterLastCharacter(recvData.MessageText)!= StringUtils.TrimEndAfterLastCharacter(dbRec.Body))
                {
                    return true;
                }
                if (recvData.StartDate != dbRec.StartDate)
                {
                    return true;
                }
                if (recvData.EndDate != dbRec.EndDate)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
