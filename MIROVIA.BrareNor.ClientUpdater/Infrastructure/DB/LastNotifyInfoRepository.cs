/*
 * Keeps the time of the last notice sent to each user SID in the local database, opening a
 * connection per call with the same database file and DB_PASSWORD setting as the update-info
 * cache.
 */
using MIROVIA.BrareNor.ClientUpdater.Models;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.DB
{
    /// <summary>
    /// Holds one LastNotifyInfo per SID: Upsert stamps the current UTC time and GetLastNotifyDate
    /// reads it back.
    /// </summary>
    class LastNotifyInfoRepository
    {
        /// <summary>
        /// Upsert
        /// </summary>
        internal int Upsert(String sid)
        {
            // Returns 1 when a record was inserted or updated and 0 when Update reports false; the
            // stored time is always DateTime.UtcNow, never a caller-supplied value.
            Int32 ret = 0;
            using (LiteDbManager dbManager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                // コレクションから指定のSIDを検索する
                var oldRecord = dbManager.FindOne<LastNotifyInfo>(r => r.Sid == sid);
                if (oldRecord == null)
                {
                    // データが取得できない場合は新規登録
                    LastNotifyInfo notifyInfo = new LastNotifyInfo()
                    {
                        Sid = sid,
                        LastNotifyDateUtc = DateTime.UtcNow
                    };
                    dbManager.Insert(notifyInfo);
                    ret += 1;
                }
                else
                {
                    oldRecord.LastNotifyDateUtc = DateTime.UtcNow;
                    if (dbManager.Update(oldRecord))
                    {
                        ret += 1;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 指定されたSIDの最終通知日時を取得
        /// </summary>
        internal DateTime? GetLastNotifyDate(String sid)
        {
            DateTime? result = null;

            // DBに接続
            using (LiteDbManager dbManager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                // コレクションから指定のSIDを検索する
                var notifyInfo = dbManager.FindOne<LastNotifyInfo>(r => r.Sid == sid);
                if (notifyInfo != null)
                {
                    // A SID that has never been notified returns null rather than a default date.
                    result = notifyInfo.LastNotifyDateUtc;
                }
            }

            return result;
        }
    }
}
