/*
 * Stores named settings in the system database's SystemSetting collection, inserting a row for an
 * unknown name or overwriting the value of an existing one.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using System;
using static MIROVIA.BrareNor.SystemInformation.Common.SystemEnvironment;
using static MIROVIA.BrareNor.SystemInformation.Common.Configuration.AppCommonConfig;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models
{
    public class SystemSettingModel
    {
        /// <summary>
        /// Returns 1 after an insert or a successful update and 0 when Update reports failure. A
        /// null, empty or whitespace key throws, but value is stored as given, including null. The
        /// lookup by Name and the write run without a transaction.
        /// </summary>
        public int Upsert(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }
            int rtn = 0;

            using (LiteDbManager db = new LiteDbManager(GetSystemDbFileFullName(), GetValue("DB_PASSWORD")))
            {
                SystemSetting system = db.FindOne<SystemSetting>(r => r.Name == key);
                if (system == null)
                {
                    //新規登録
                    db.Insert(new SystemSetting()
                    {
                        Name = key,
                        Value = value
                    });
                    rtn++;
                }
                else
                {
                    //既存のデータを更新
                    system.Value = value;
                    if (db.Update(system))
                    {
                        rtn++;
                    }
                }
            }
            return rtn;
        }
    }
}
