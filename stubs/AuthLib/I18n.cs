// STAND-IN for the maker's authentication library: the i18n texts, fetched from the auth server
// (page "i18n", answered as "msg.<key>=<text>" lines) and kept in <auth data folder>/i18n.txt.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeskTopTimerecorder.Entity.Dto;
using DeskTopTimerecorder.Utility;

namespace DeskTopTimerecorder.Entity
{
    public static class I18n
    {
        private const string I18N_FILE = "i18n.txt";
        private const string MESSAGE_PREFIX = "msg.";
        private const string PRODUCT_NAME_PREFIX = "ProductName.";

        private static string FilePath => Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, I18N_FILE);

        /// <summary>Fetches the texts for the current user (Settings.UserDTO) and saves them; false when the server refused or was not reached.</summary>
        public static bool SaveI18nMessageFile(SettingDTO setting)
        {
            if (setting == null) { return false; }
            var user = AuthLib.Settings.UserDTO;
            var response = CommonUtility.Post("i18n", new Dictionary<string, string>
            {
                ["companyCode"] = user?.CompanyCode,
                ["userCode"] = user?.UserCode
            }, null);
            if (!CommonUtility.IsAccepted(response)) { return false; }

            File.WriteAllLines(FilePath, response.Where(r => r.Key.StartsWith(MESSAGE_PREFIX))
                .Select(r => r.Key.Substring(MESSAGE_PREFIX.Length) + "=" + r.Value));
            return true;
        }

        /// <summary>The saved text of prefix + key, or prefix + key itself when there is none.</summary>
        public static string GetMessage(string prefix, string key) => Find(prefix + key) ?? prefix + key;

        /// <summary>The product name saved under the key; throws when none is saved.</summary>
        public static string GetProductName(SettingDTO setting, string key)
        {
            if (setting == null) { throw new System.ArgumentNullException(nameof(setting)); }
            return Find(PRODUCT_NAME_PREFIX + key)
                ?? throw new KeyNotFoundException("No product name is saved under " + key + ".");
        }

        private static string Find(string key)
        {
            if (!File.Exists(FilePath)) { return null; }
            return File.ReadLines(FilePath)
                .Where(l => l.StartsWith(key + "="))
                .Select(l => l.Substring(key.Length + 1))
                .FirstOrDefault();
        }
    }
}
