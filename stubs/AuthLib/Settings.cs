// STAND-IN for the maker's authentication library (namespaces AuthLib, DeskTopTimerecorder.*,
// AuthMgr.Entity.Dto): only the members the suite calls. It works on the auth data folder
// (CommonUtility.FOLDER_AUTH_DATA_PATH): settings file config_app.xml, user files <sid>/usr/usr,
// folder lock, error logs, i18n.txt; it talks to the auth server (stubs/AuthServer) over HTTP.
using System.IO;
using AuthMgr.Entity.Dto;
using DeskTopTimerecorder.Entity.Dto;
using DeskTopTimerecorder.Utility;

namespace AuthLib
{
    public static class Settings
    {
        public const string SETTINGS_FILE = "config_app.xml";

        private static SettingDTO _setting;

        /// <summary>The user the i18n texts are fetched for.</summary>
        public static UserDTO UserDTO { get; set; }

        /// <summary>Reads the settings file; false when it is missing. A malformed file throws.</summary>
        public static bool InitSettings()
        {
            _setting = Load();
            return _setting != null;
        }

        /// <summary>The settings, read again when reload is true or nothing was read yet; null without a settings file.</summary>
        public static SettingDTO getConfig(bool reload)
        {
            if (reload || _setting == null) { _setting = Load(); }
            return _setting;
        }

        private static SettingDTO Load() =>
            CommonUtility.MakeDTOInstanceFromXMLDataFile<SettingDTO>(Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, SETTINGS_FILE));
    }

    public static class AuthSynchronize
    {
        private const string LOCK_FILE = "sync.lock";

        /// <summary>
        /// Runs the action while the user's auth data folder is locked (a lock file that exists only while
        /// its holder has it open). False, without running the action, when the folder is already locked.
        /// </summary>
        public static bool Synchronize(int centerId, string authDataFolder, System.Action action)
        {
            var lockPath = Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, authDataFolder, LOCK_FILE);
            FileStream lockFile;
            try
            {
                lockFile = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                return false;
            }
            using (lockFile)
            {
                action();
            }
            return true;
        }
    }
}
