/*
 * Builds the display product name: tries the localized name with errors rethrown, logs any
 * failure, falls back to the assembly's product attribute, then wraps the result in the APP_NAME
 * configuration template.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;
using System.Reflection;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    /// <summary>
    /// アプリケーションに関する共通メソッドを定義したクラスです。
    /// </summary>
    public static class AppUtils
    {
        /// <summary>
        /// アプリケーション製品名を取得する
        /// </summary>
        /// <returns></returns>
        public static string GetProductName()
        {
            string productName = string.Empty;
            try
            {
                // Passing false makes lookup failures throw so they reach the log below instead of
                // becoming a silent null.
                productName = AuthUtils.GetProductNameFromI18n(false);
            }
            catch (Exception ex)
            {
                LoggingService.GetInstance().PrintErrLog(ex);
            }

            if (string.IsNullOrEmpty(productName))
            {
                productName = ((AssemblyProductAttribute)Assembly
                        .GetExecutingAssembly()
                        .GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0])
                        .Product;
            }
            if (!string.IsNullOrEmpty(productName))
            {
                // APP_NAME acts as a format string, and the product name is format argument 0.
                productName = string.Format(MIROVIA.BrareNor.SystemInformation.Common.Configuration.AppCommonConfig.GetValue("APP_NAME"), productName);
            }
            return productName;
        }
    }

}
