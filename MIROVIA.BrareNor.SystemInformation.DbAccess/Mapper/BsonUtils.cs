/*
 * Adjusts LiteDB's global BsonMapper, so each change affects every database that uses the default
 * mapper.
 */
using LiteDB;
using System;

namespace MIROVIA.BrareNor.SystemInformation.DbAccess.Mapper
{
    public static class BsonUtils
    {
        /// <summary>
        /// 文字列のスペースを削除する
        /// </summary>
        public static void TrimWhitespace(bool applayTrim)
        {
            BsonMapper.Global.TrimWhitespace = applayTrim;
        }

        /// <summary>
        /// 特定のメンバーを無視する
        /// </summary>
        public static void IgnoreColumn<T>(System.Linq.Expressions.Expression<Func<T, bool>> menber)
        {
            // The bool result type means only boolean members can be named for exclusion.
            BsonMapper.Global.Entity<T>().Ignore(menber);
        }
    }
}
