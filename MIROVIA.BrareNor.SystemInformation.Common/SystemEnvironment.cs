/*
 * Builds the shared folder paths and the pipe name base. Every folder lies under the common
 * application data folder plus the names in APPLICATION_DATA_FOLDER. Each folder getter creates
 * its folder on the way, so callers get a directory that exists. Getters rebuild the chain from
 * the root on each call, and nothing is cached.
 */
using System;
using System.IO;

namespace MIROVIA.BrareNor.SystemInformation.Common
{
    /// <summary>
    /// 共通のフォルダ、ファイル、パイプ名を提供するクラス
    /// </summary>
    public static class SystemEnvironment
    {
        /// <summary>アプリケーションデータフォルダ名</summary>
        private static readonly string[] APPLICATION_DATA_FOLDER = { "MIROVIA", "BrareNor" };

        /// <summary>システムDBフォルダ名</summary>
        private const string SYSTEM_DB_FOLDER = "SystemDB";

        /// <summary>システムDBファイル名</summary>
        private const string SYSTEM_DB_FILE = "system.db";

        /// <summary>ログフォルダ名</summary>
        private const string LOG_FOLDER = "Log";

        /// <summary>システムリソースフォルダ名</summary>
        private const string SYSTEM_RESOURCES_FOLDER = "Resources";

        /// <summary>パイプ名の基底</summary>
        private const string BASE_PIPE_NAME = "MIROVIA.BrareNor.SystemInformation";

        /// <summary>
        /// 全ユーザ共通のアプリケーションデータフォルダ（無ければ作成）
        /// </summary>
        public static string GetApplicationDataFolderFullName()
        {
            // This is a machine-wide location, the same for every user, unlike the per-user
            // application data folder.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Each name is nested in order, one folder level per entry.
            foreach (var name in APPLICATION_DATA_FOLDER) { path = Path.Combine(path, name); }
            return CreateFolder(path);
        }

        /// <summary>システムDBフォルダ（無ければ作成）</summary>
        public static string GetSystemDbFolderFullName()
        {
            // This builds on GetApplicationDataFolderFullName, so calling it also creates the
            // parent folders.
            return CreateFolder(Path.Combine(GetApplicationDataFolderFullName(), SYSTEM_DB_FOLDER));
        }

        /// <summary>システムDBファイル</summary>
        public static string GetSystemDbFileFullName()
        {
            // The folder is made to exist but the file is not; the path is returned even if no
            // file is there yet.
            return Path.Combine(GetSystemDbFolderFullName(), SYSTEM_DB_FILE);
        }

        /// <summary>ログフォルダ（無ければ作成）</summary>
        public static string GetLogFolderFullName()
        {
            // Like the other folder getters, this creates the whole chain from the application
            // data root down.
            return CreateFolder(Path.Combine(GetApplicationDataFolderFullName(), LOG_FOLDER));
        }

        /// <summary>システムリソースフォルダ（無ければ作成）</summary>
        public static string GetSystemResourcesFolderFullName()
        {
            return CreateFolder(Path.Combine(GetApplicationDataFolderFullName(), SYSTEM_RESOURCES_FOLDER));
        }

        /// <summary>名前付きパイプ名の基底（利用側でユーザSIDなどを付加する）</summary>
        public static string GetBasePipeName()
        {
            return BASE_PIPE_NAME;
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing level and does nothing when the folder
        /// already exists, so repeated calls are harmless. It throws if the path cannot be created.
        /// </summary>
        private static string CreateFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
