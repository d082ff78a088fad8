/*
 * Stores the most recent logon in the local LiteDB file as the only LastLogonInfo row, replacing
 * whatever was there.
 */
using System;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.Common;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models
{
    /// <summary>
    /// 最終ログオンモデルクラス
    /// </summary>
    public class LastLogonModel
    {
        public bool Upsert(string domain, string userName, string logonType, string workstationName, DateTime lastLoginTime)
        {
            bool isSuccess = false;
            // The database file and password come from system settings; the connection is disposed
            // when Upsert returns or throws.
            using (var db = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD")))
            {
                var isTransBegin = db.BeginTransaction();
                try
                {
                    // データがあったら消し、Insertする(1件取るだけだから。不整合が起きて複数件あったとしても考えない)
                    db.DeleteAll<LastLogonInfo>();
                    db.Insert(new LastLogonInfo() { DomainName = domain, UserName = userName, LogonType = logonType , WorkStationName = workstationName , LastLogonTime = lastLoginTime });
                    // Commit and Rollback are called only when BeginTransaction returned true.
                    if (isTransBegin) { db.Commit(); }
                    isSuccess = true;
                }
                catch
                {
                    if (isTransBegin) { db.Rollback(); }
                    // The exception is rethrown after rollback, so Upsert returns true or throws
                    // and never returns false.
                    throw;
                }
            }
            return isSuccess;
        }
    }
}
