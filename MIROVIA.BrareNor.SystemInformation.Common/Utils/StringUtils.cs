/*
 * String helpers. One trims trailing whitespace. The other walks an object graph by reflection and
 * replaces null string properties with empty strings, recursing into collections and
 * reference-type properties.
 */
using System;
using System.Collections;
using System.Reflection;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// 文字列操作のユーティリティ
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// 最後の文字より後ろの空白・改行を取り除く（null はそのまま）
        /// </summary>
        public static string TrimEndAfterLastCharacter(string value)
        {
            // Only the end is trimmed: "  ab " followed by a newline becomes "  ab", and the
            // leading spaces are kept.
            return value?.TrimEnd();
        }

        /// <summary>
        /// オブジェクト（入れ子のオブジェクト、リストの要素を含む）の null の文字列プロパティを空文字に置換する
        /// </summary>
        public static void CleanNullValueAllStrings(object target)
        {
            // Strings themselves are left alone, so null or other entries of a string list are not
            // replaced.
            if (target == null || target is string) { return; }

            // Collections are handled before properties, so only their elements are visited, not
            // the collection's own properties.
            if (target is IEnumerable items)
            {
                foreach (var item in items) { CleanNullValueAllStrings(item); }
                return;
            }

            var type = target.GetType();
            // Structs are skipped, and so are any string properties inside them.
            if (type.IsPrimitive || type.IsEnum || type.IsValueType) { return; }

            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Indexers need arguments and write-only properties cannot be read, so both are
                // skipped.
                if (!property.CanRead || property.GetIndexParameters().Length > 0) { continue; }

                if (property.PropertyType == typeof(string))
                {
                    // Read-only string properties stay null. Public and non-public properties are
                    // both covered.
                    if (property.CanWrite && property.GetValue(target) == null) { property.SetValue(target, string.Empty); }
                }
                else if (!property.PropertyType.IsValueType)
                {
                    CleanNullValueAllStrings(property.GetValue(target));
                }
            }
        }
    }
}
