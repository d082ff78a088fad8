/*
 * Parses registry date strings of exactly eight digits as year, month and day, and returns null
 * instead of throwing on anything else.
 */
using System;
using System.Globalization;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// 日付変換のユーティリティ
    /// </summary>
    public static class DateTimeUtils
    {
        /// <summary>
        /// レジストリの日付文字列（yyyyMMdd、例：20210305）を日付に変換する
        /// </summary>
        /// <returns>日付（空、または変換できない場合は null）</returns>
        public static DateTime? ConvertToDate(string value)
        {
            // Surrounding whitespace is trimmed first, so " 20211231 " becomes 31 December 2021.
            // Null, empty, "2021-12-31" or an impossible date like "20210230" all give null.
            if (DateTime.TryParseExact(value?.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return date;
            }
            return null;
        }
    }
}
