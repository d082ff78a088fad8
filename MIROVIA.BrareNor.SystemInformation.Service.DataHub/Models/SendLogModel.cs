/*
 * Keeps a send-log row per Windows user SID and processing date in the system database, holding
 * the status of that day's send, and answers whether the day's send is done. Upsert inserts or
 * overwrites the row for the session's date and user. IsSendProcessExecuted reads that row back,
 * and DeleteLogsOlderThanDate purges rows by last update time inside a transaction. Each method
 * opens its own LiteDbManager, so no state is kept between calls.
 */
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using System;
using static MIROVIA.BrareNor.SystemInformation.Common.SystemEnvironment;
using static MIROVIA.BrareNor.SystemInformation.Common.Configuration.AppCommonConfig;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models
{
    internal class SendLogModel
    {
        /// <summary>
        /// A day counts as sent only when a log exists with status code Success or
        /// UnauthorizedPCInformation; any other code or no row means not sent.
        /// </summary>
        internal bool IsSendProcessExecuted(string uid, DateTime targetDate)
        {
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentNullException("uid");
            }
            bool isExecuted = false;
            using (LiteDbManager db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                // SendDate is matched by exact DateTime equality, so targetDate must carry the
                // same time component as the ProcessingDate stored by Upsert.
                SendLog dbr = db.FindOne<SendLog>(r => r.Sid == uid && r.SendDate == targetDate);
                if (dbr != null)
                {
                    isExecuted = dbr.StatusCode == (int)ProcessStatus.Success
                        || dbr.StatusCode == (int)ProcessStatus.UnauthorizedPCInformation;
                }
            }
            return isExecuted;
        }

        /// <summary>
        /// Same purge rule as for notices: rows with UpdateTime strictly before date are removed
        /// and counted. The result is 0 if a started transaction fails to commit, and exceptions
        /// are rethrown after a rollback attempt.
        /// </summary>
        internal int DeleteLogsOlderThanDate(DateTime date)
        {
            int rtn = 0;
            using (var db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                var transaction = db.BeginTransaction();
                try
                {
                    rtn = db.DeleteMany<SendLog>(r => r.UpdateTime < date);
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
        /// Returns 1 after an insert or a successful update, and 0 when Update reports failure. The
        /// row is keyed by the processing date plus the SID string of the session's Windows user,
        /// and no transaction is used.
        /// </summary>
        internal int Upsert(SessionEventData sessionEventData, StatusKbn kbn, int statusCode, string reason)
        {
            if (sessionEventData == null)
            {
                throw new ArgumentNullException("sessionEventData");
            }
            if (sessionEventData.WindowsUser == null)
            {
                throw new ArgumentNullException("WindowsUser");
            }

            int rtn = 0;
            using (LiteDbManager db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                SendLog dbr = db.FindOne<SendLog>(r => r.SendDate == sessionEventData.ProcessingDate
                    && r.Sid == sessionEventData.WindowsUser.User.ToString()
                );
                if (dbr == null)
                {
                    //新規登録
                    SendLog sl = new SendLog();
                    sl.Sid = sessionEventData.WindowsUser.User.ToString();
                    if (sessionEventData.UserInfo != null)
                    {
                        sl.SiteId = sessionEventData.UserInfo.CompanyId;
                        sl.CompanyCode = sessionEventData.UserInfo.CompanyCode;
                        sl.KotUserId = sessionEventData.UserInfo.UserId;
                        // Falls back to kotAccount when UserCode is null, empty or whitespace.
                        sl.KotUserCode = string.IsNullOrWhiteSpace(sessionEventData.UserInfo.UserCode)
                                       ? sessionEventData.UserInfo.kotAccount
                                       : sessionEventData.UserInfo.UserCode;
                    }
                    sl.Ev = sessionEventData.Event.ToString();
                    sl.SendDate = sessionEventData.ProcessingDate;
                    sl.StatusKbn = kbn.ToString();
                    sl.StatusCode = statusCode;
                    sl.Reason = reason;
                    sl.UpdateTime = DateTime.Now;
                    db.Insert(sl);
                    rtn++;
                }
                else
                {
                    //既存のデータを更新
                    if (sessionEventData.UserInfo == null)
                    {
                        // Without user info, company and user identifiers left by an earlier call
                        // are cleared, while a new row simply leaves them at their defaults.
                        dbr.SiteId = null;
                        dbr.CompanyCode = null;
                        dbr.KotUserId = null;
                        dbr.KotUserCode = null;
                    }
                    else
                    {
                        dbr.SiteId = sessionEventData.UserInfo.CompanyId;
                        dbr.CompanyCode = sessionEventData.UserInfo.CompanyCode;
                        dbr.KotUserId = sessionEventData.UserInfo.UserId;
                        dbr.KotUserCode = string.IsNullOrWhiteSpace(sessionEventData.UserInfo.UserCode)
                                        ? sessionEventData.UserInfo.kotAccount
                                        : sessionEventData.UserInfo.UserCode;
                    }
                    dbr.Ev = sessionEventData.Event.ToString();
                    dbr.StatusKbn = kbn.ToString();
                    dbr.StatusCode = statusCode;
                    dbr.Reason = reason;
                    // Refreshing UpdateTime on every overwrite restarts the row's age for
                    // DeleteLogsOlderThanDate.
                    dbr.UpdateTime = DateTime.Now;
                    if (db.Update(dbr))
                    {
                        rtn++;
                    }
                }
            }
            return rtn;
        }
    }
}
