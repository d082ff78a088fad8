/*
 * Reads string values from the appSettings section of a shared config file, which by default lies
 * next to this assembly. Each GetValue call reopens the file. If the section is not yet encrypted,
 * the call encrypts it with the DataProtection provider and saves the file, so later reads open a
 * protected section that ConfigurationManager decrypts when it loads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace MIROVIA.BrareNor.SystemInformation.Common.Configuration
{
    /// <summary>
    /// 共通設定ファイルから値を取得するクラス
    /// </summary>
    public static class AppCommonConfig
    {
        //-固定値--------------------------------------------------------
        private const string APPCONFIG_NAME = @"App.Common.config";             //コンフィグファイル名

        private const string APPSETTINGS = "appSettings";                       //アプリケーション設定ファイルのKey名
        /// <summary>
        /// Name of the DPAPI-based protected-configuration provider used to encrypt the section.
        /// </summary>
        private const string DP_PROVIDER = "DataProtectionConfigurationProvider";

        // MIROVIA.BrareNorのapp.configに記載している設定を、dllでも使えるように作成したconfigファイル。
        private static string _configPath = string.Empty;
        /// <summary>
        /// Changing the path takes effect on the next GetValue; the file's existence is checked
        /// only there.
        /// </summary>
        public static string ConfigPath
        {
            get { return _configPath; }
            set { _configPath = value; }
        }

        // 初期化
        static AppCommonConfig()
        {
            // Uses the folder of this library's own file, which can differ from the host
            // executable's folder.
            _configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), APPCONFIG_NAME);
        }

        /// <summary>
        /// AppCommonConfigから値を取得
        /// </summary>
        /// <param name="key">取得したい値のキー</param>
        /// <returns>キーに対応する値</returns>
        public static string GetValue(string key)
        {
            //AppCommonConfigファイルが存在しない場合
            if (!File.Exists(_configPath))
            {
                // The file check runs before the key check, so a missing file is reported even for
                // a blank key.
                throw new FileNotFoundException(_configPath);
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new System.ArgumentNullException("key");
            }

            // The file map lets ConfigurationManager open an arbitrary file as if it were an exe
            // config.
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = _configPath;

            //設定ファイルマッピングから展開
            var appConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var appSettings = appConfig.GetSection(APPSETTINGS) as AppSettingsSection;

            // The first read of an unprotected file rewrites it on disk with the encrypted
            // section, so the process needs write access to that file.
            if (!appSettings.SectionInformation.IsProtected) {
                // 暗号化
                appSettings.SectionInformation.ProtectSection(DP_PROVIDER);
                appConfig.Save(); // コンフィグファイル保存
            }

            //指定したキーのAppKeyセクションを取得
            KeyValueConfigurationElement appKey = appSettings.Settings[key];
            // A missing key and a key with a null value both give null.
            if (null != appKey && null != appKey.Value) 
            {
                //AppKeyセクションのValue値を返す
                return appKey.Value;
            }
            else
            {
                //取得できなかった場合はnullを返す
                return null;
            }
        }
    }
}
