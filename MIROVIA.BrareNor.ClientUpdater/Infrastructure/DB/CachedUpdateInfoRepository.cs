/*
 * Stores and reads the cached update-check result, one record per user SID, in the local database
 * through LiteDbManager. Each call opens its own connection with the system database file and the
 * DB_PASSWORD setting and closes it before returning, so nothing is shared between calls.
 */
using MIROVIA.BrareNor.ClientUpdater.Models;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.DB
{
    /// <summary>
    /// アップデート情報のキャッシュリポジトリ
    /// </summary>
    class CachedUpdateInfoRepository
    {
        /// <summary>
        /// CachedUpdateInfoを新規登録または更新する。
        /// </summary>
        internal int Upsert(String sid, String latestVersion, String installerUrl, String hashValue, Int32 notifyIntervalDays)
        {
            // Returns 1 when a record was inserted or Update reported success, and 0 when Update
            // returned false.
            Int32 ret = 0;
            using (LiteDbManager dbManager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                // コレクションから指定のSIDを検索する
                var oldRecord = dbManager.FindOne<CachedUpdateInfo>(r => r.Sid == sid);
                // Lookup by Sid decides between inserting and overwriting, so writes through this
                // method keep one record per SID.
                if (oldRecord == null)
                {
                    // データが取得できない場合は新規登録
                    CachedUpdateInfo updateInfo = new CachedUpdateInfo()
                    {
                        Sid = sid,
                        LatestVersion = latestVersion,
                        InstallerUrl = installerUrl,
                        HashValue = hashValue,
                        NotifyIntervalDays = notifyIntervalDays,
                        UpdateDateUtc = DateTime.UtcNow
                    };
                    dbManager.Insert(updateInfo);
                    ret += 1;
                }
                else
                {
                    oldRecord.LatestVersion = latestVersion;
                    oldRecord.InstallerUrl = installerUrl;
                    oldRecord.HashValue = hashValue;
                    oldRecord.NotifyIntervalDays = notifyIntervalDays;
                    // UpdateDateUtc is reset on every write; SessionChanged compares its date with
                    // CACHE_TTL_DAYS to decide whether the cache is still valid.
                    oldRecord.UpdateDateUtc = DateTime.UtcNow;
                    if (dbManager.Update(oldRecord))
                    {
                        ret += 1;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// CachedUpdateInfo情報を取得する。
        /// </summary>
        internal CachedUpdateInfo GetCachedUpdateInfo(String sid)
        {
            // 検索結果
            CachedUpdateInfo result = null;

            // DBに接続
            using (LiteDbManager dbManager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                // コレクションから指定のSIDを検索する
                var updateInfo = dbManager.FindOne<CachedUpdateInfo>(r => r.Sid == sid);
                // A SID with no record yields null, which callers treat as a cache miss or a
                // failed install.
                if (updateInfo != null)
                {
                    result = updateInfo;
                }
            }

            // 検索結果を返す
            return result;
        }
    }
}
