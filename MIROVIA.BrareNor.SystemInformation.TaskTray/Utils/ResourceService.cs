/*
 * Loads a language dictionary into slot 0 of the application's merged dictionaries and reads
 * strings from that slot by key. A file in the system resources folder wins; if absent or
 * unloadable, a built-in Japanese or English XAML is picked by culture.
 */
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System.Globalization;
using System.IO;
using System.Windows;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    /// <summary>
    /// リソースサービス
    /// </summary>
    class ResourceService
    {
        internal static ResourceService Current { get; } = new ResourceService();


        /// <summary>
        /// 言語リソース読み込み
        /// </summary>
        internal void LoadResouce()
        {
            var resource = new ResourceDictionary();

            try
            {
                var file = Path.Combine(SystemEnvironment.GetSystemResourcesFolderFullName(), AppCommonConfig.GetValue("I18N_FILE_NAME"));
                bool useAppResource = false;
                if (File.Exists(file))
                {
                    try
                    {
                        resource.Source = new System.Uri(file);
                        useAppResource = true;
                    }
                    catch (System.Exception e)
                    {
                        LoggingService.GetInstance().PrintErrLog(e);
                        // 自アプリケーションのリソースに含まれるリソースを使用する
                    }
                }
                // Only the exact culture name ja-JP selects Japanese.xaml; any other, such as
                // en-US or ja, falls back to English.xaml.
                if (!useAppResource)
                {
                    string lang = CultureInfo.CurrentCulture.Name == "ja-JP" ? "Japanese" : "English";
                    resource.Source = new System.Uri("/HTSystemInformation.TaskTray;component/Resources/" + lang + ".xaml", System.UriKind.Relative);
                }
            }
            catch (System.Exception)
            {
                // On any failure slot 0 keeps whatever dictionary it already held.
                return;
            }
            Application.Current.Resources.MergedDictionaries[0] = resource;

        }
        /// <summary>
        /// Yields null when the key is absent or its value is not a string.
        /// </summary>
        internal static string GetResource(string key) => Application.Current.Resources.MergedDictionaries[0][key] as string;

    }


}
