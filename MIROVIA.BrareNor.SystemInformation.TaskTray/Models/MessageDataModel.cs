/*
 * Reads and updates message records in the system LiteDB file. Each method opens its own
 * LiteDbManager on the configured file and password and disposes it on return, so no connection is
 * shared between calls. GetData and GetTotalCount use the same filter from CreateFilterExpression,
 * so a page and the total count cover the same set of messages. The update methods find each
 * stored record by Id and copy one flag from the given object before saving.
 */
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Models
{
    public class MessageDataModel
    {
        /// <summary>
        /// メッセージ情報を取得する。
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="siteid"></param>
        /// <param name="sid"></param>
        /// <param name="showHidden"></param>
        /// <returns></returns>
        internal List<InfoMessage> GetData(int pageIndex, int pageSize, int siteid, string sid, bool showHidden)
        {
            List<InfoMessage> result = null;

            using var dbmanager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));

            // The flag is matched exactly against Hidden: false returns only visible messages, and
            // true returns only hidden ones.
            Expression<Func<InfoMessage, bool>> expression = CreateFilterExpression(siteid, sid, showHidden);

            // Records are sorted by newest ReceiveDate first, with Id breaking ties so that
            // records with equal dates keep a fixed order across pages. For example, pageIndex 2
            // with pageSize 20 skips 40 records and returns records 41 to 60, and a page past the
            // end gives an empty list.
            result = dbmanager.Find(expression)
                .OrderByDescending(d => d.ReceiveDate)
                .ThenBy(d => d.Id)
                .Skip(pageIndex * pageSize)
                .Take(pageSize).ToList();

            // DBを更新しないメッセージの非表示フラグが変更されたかチェックための元非表示フラグを登録
            // 常に、非表示メッセージは表示する。

            result?.ForEach(r =>
            {
                r.OldHidden = r.Hidden;
                r.Hidden = false;
            });

            return result;
        }

        /// <summary>
        /// トータル件数を取得する。
        /// </summary>
        /// <param name="siteid"></param>
        /// <param name="sid"></param>
        /// <param name="showOnlyHidden"></param>
        /// <returns></returns>
        internal long GetTotalCount(int siteid, string sid, bool showOnlyHidden)
        {
            using var dbmanager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));

            Expression<Func<InfoMessage, bool>> expression = CreateFilterExpression(siteid, sid, showOnlyHidden);

            // The count uses the same filter as GetData but no paging, so passing the same siteid,
            // sid and flag gives the total behind the listed pages.
            return dbmanager.Count(expression);
        }

        /// <summary>
        /// メッセージの[非表示]フラグ情報を更新する。
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        internal int UpdateHidden(InfoMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            int updateCnt = 0;
            using var dbmanager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));

            // Only Hidden is copied onto the stored record, and other fields of message are
            // ignored. Returns 1 when the record exists and Update reports success, otherwise 0.
            // No transaction is used here.
            var msg = dbmanager.FindOne<InfoMessage>(r => r.Id == message.Id);

            if (msg != null)
            {
                msg.Hidden = message.Hidden;

                if (dbmanager.Update(msg))
                    updateCnt++;
            }

            return updateCnt;
        }

        /// <summary>
        /// メッセージの[非表示]フラグ情報を更新する。
        /// </summary>
        /// <param name="messages"></param>
        /// <returns></returns>
        internal int UpdateHiddenFlag(List<InfoMessage> messages)
        {
            if (messages == null)
            {
                throw new ArgumentNullException(nameof(messages));
            }

            int updateCnt = 0;
            using var dbmanager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));

            // The transaction is committed or rolled back only when BeginTransaction returned
            // true; otherwise the updates run without one.
            bool isTrans = dbmanager.BeginTransaction();

            try
            {
                List<InfoMessage> updateList = new();
                // Messages whose Id has no stored record are skipped, so the result can be smaller
                // than messages.Count.
                foreach (var message in messages)
                {
                    var msg = dbmanager.FindOne<InfoMessage>(r => r.Id == message.Id);
                    if (msg != null)
                    {
                        msg.Hidden = message.Hidden;
                        updateList.Add(msg);
                    }
                }

                updateCnt = dbmanager.UpdateList(updateList);

                // If the commit fails, zero updates are reported even though UpdateList returned a
                // count.
                if (isTrans)
                    if (!dbmanager.Commit())
                        updateCnt = 0;

            }
            catch
            {
                if (isTrans)
                    if (dbmanager.Rollback())
                        updateCnt = 0;

                throw;
            }

            return updateCnt;
        }

        /// <summary>
        /// メッセージの[新規]フラグ情報を更新する。
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        internal int UpdateNewFlag(InfoMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            int updateCnt = 0;
            using var dbmanager = new LiteDbManager(SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));

            bool isTrans = dbmanager.BeginTransaction();

            try
            {
                // Only IsNew is copied onto the stored record. When no record has this Id, 0 is
                // returned without calling Update.
                var msg = dbmanager.FindOne<InfoMessage>(r => r.Id == message.Id);

                if (msg == null)
                    return 0;

                msg.IsNew = message.IsNew;

                if (dbmanager.Update(msg))
                    updateCnt++;

                if (isTrans)
                    if (!dbmanager.Commit())
                        updateCnt = 0;

            }
            catch
            {
                if (isTrans)
                    if (dbmanager.Rollback())
                        updateCnt = 0;

                throw;
            }

            return updateCnt;
        }

        /// <summary>
        /// フィルタ用LINQ拡張メソッドを作成する。
        /// </summary>
        /// <param name="siteid"></param>
        /// <param name="sid"></param>
        /// <param name="showOnlyHidden"></param>
        /// <returns></returns>
        private Expression<Func<InfoMessage, bool>> CreateFilterExpression(int siteid, string sid, bool showOnlyHidden)
        {
            // DateTime.Today is midnight of the current local date. A StartDate later today, such
            // as 10:00, fails StartDate <= today until the next day, while an EndDate of today at
            // 00:00 still passes today <= EndDate.
            DateTime dt = DateTime.Today;

            var parameter = Expression.Parameter(typeof(InfoMessage), "filterExpression");
            // Property names are given as strings, so they must match InfoMessage members exactly
            // or Expression.Property throws at run time. The constants are typed DateTime? because
            // comparison nodes need both operands of the same type.
            var checkStartDateExpression = Expression.OrElse(
                Expression.Equal(
                    Expression.Property(parameter, "StartDate"),
                    Expression.Constant(null, typeof(DateTime?))),
                Expression.LessThanOrEqual(
                    Expression.Property(parameter, "StartDate"),
                    Expression.Constant(dt, typeof(DateTime?))));

            var checkEndDateExpression = Expression.OrElse(
                Expression.Equal(
                    Expression.Property(parameter, "EndDate"),
                    Expression.Constant(null, typeof(DateTime?))),
                Expression.LessThanOrEqual(
                    Expression.Constant(dt, typeof(DateTime?)),
                    Expression.Property(parameter, "EndDate")));

            var checkSiteIdExpression = Expression.Equal(
                    Expression.Property(parameter, "SiteId"),
                    Expression.Constant(siteid));

            var checkSidExpression = Expression.Equal(
                    Expression.Property(parameter, "Sid"),
                    Expression.Constant(sid));

            var checkIsDeletedExpression = Expression.Equal(
                    Expression.Property(parameter, "IsDeleted"),
                    Expression.Constant(false));

            var checkHiddenExpression = Expression.Equal(
                    Expression.Property(parameter, "Hidden"),
                    Expression.Constant(showOnlyHidden));

            var conditions = new System.Collections.Generic.List<Expression>
            {
                checkStartDateExpression,
                checkEndDateExpression,
                checkSiteIdExpression,
                checkSidExpression,
                checkIsDeletedExpression,
                checkHiddenExpression
            };

            // Aggregate folds the six conditions from left to right into nested AndAlso nodes, so
            // a message passes only when every condition holds. The result is kept as an
            // expression tree rather than a compiled delegate so that it can be passed to Find and
            // Count.
            var filterExpression = Expression.Lambda<Func<InfoMessage, bool>>(
                 conditions.Aggregate((first, second) => Expression.AndAlso(first, second)),
                parameter);

            return filterExpression;
        }
    }
}
