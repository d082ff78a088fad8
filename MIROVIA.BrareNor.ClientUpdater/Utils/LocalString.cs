/*
 * Gets a localized message by passing the fixed "HTClientUpdater." string and the given key to
 * I18n.GetMessage.
 */
using DeskTopTimerecorder.Entity;

namespace MIROVIA.BrareNor.ClientUpdater.Utils
{
    /// <summary>
    /// 文字列操作クラス
    /// </summary>
    internal static class LocalString
    {
        public static string GetString(string key)
        {
            return I18n.GetMessage("HTClientUpdater.",key);
        }
    }
}
