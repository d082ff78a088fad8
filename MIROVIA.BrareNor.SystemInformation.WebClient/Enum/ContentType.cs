/*
 * MIME types for HTTP headers, stored as Description attributes on an enum and read back by
 * reflection.
 */
using System.ComponentModel;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.Enum
{
    /// <summary>
    /// The Description text on each member is the exact header value that GetName returns.
    /// </summary>
    public enum ContentType
    {
        [Description("application/json")]
        Json,
        [Description("application/msgpack")]
        MsgPack,
        [Description("application/x-www-form-urlencoded")]
        FormUrlEncoded
    }

    /// <summary>
    /// GetName looks the member up by its ToString name; an undefined value such as (ContentType)5
    /// finds no member, and indexing [0] throws IndexOutOfRangeException.
    /// </summary>
    public static class ContentTypeEnum
    {
        /// <summary>
        /// ContentTypeのDescription属性に定義された名称を取得する。
        /// </summary>
        /// <param name="contentType">変換対象のContentType</param>
        /// <returns>MIMEタイプの文字列</returns>
        public static string GetName(this ContentType contentType)
        {
            // 返却値
            return ((DescriptionAttribute)contentType.GetType().GetMember
                (contentType.ToString())[0].GetCustomAttributes
                (typeof(DescriptionAttribute), false)[0]).Description;
        }
    }
}
