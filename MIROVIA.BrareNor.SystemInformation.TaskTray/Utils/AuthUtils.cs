/*
 * Looks up the product name from the I18n table for the current settings, returning null when no
 * settings are available and either swallowing or rethrowing failures according to ignoreError.
 */
using AuthLib;
using DeskTopTimerecorder.Entity;
using DeskTopTimerecorder.Entity.Dto;
using MIROVIA.BrareNor.SystemInformation.Common;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    /// <summary>
    /// 認証アプリケーションに関するクラスです。
    /// </summary>
    public static class AuthUtils
    {
        /// <summary>
        /// 製品名称を取得する
        /// </summary>
        /// <returns></returns>
        public static string GetProductNameFromI18n(bool ignoreError = true)
        {
            try
            {
                SettingDTO settingDTO = Settings.getConfig(false);
                if (settingDTO == null)
                {
                    return null;
                }
                return I18n.GetProductName(settingDTO, "00001");
            }
            catch
            {
                if (ignoreError)
                {
                    return null;
                }
                // The bare throw keeps the original exception and stack trace, which
                // AppUtils.GetProductName relies on to log it.
                throw;
            }
        }
    }
}
