/*
 * Grants full control on a folder. One overload finds the users logged on to active sessions and
 * calls the other for each. The other adds an inheriting allow rule for that user to the folder's
 * access control list and writes it back.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// ファイル・フォルダのアクセス権を操作するクラス
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// フォルダにログオンユーザのフルコントロールを付与する
        /// </summary>
        public static void GrantFullControlLogonUser(string path)
        {
            // With no active logged-on session the loop runs zero times and the folder is
            // unchanged.
            foreach (var user in SessionUtils.GetLogonUserSids())
            {
                GrantFullControlLogonUser(path, user);
            }
        }

        /// <summary>
        /// フォルダに指定ユーザのフルコントロールを付与する（配下のフォルダ・ファイルに継承）
        /// </summary>
        public static void GrantFullControlLogonUser(string path, WindowsIdentity user)
        {
            var directory = new DirectoryInfo(path);
            var security = directory.GetAccessControl();
            // ContainerInherit plus ObjectInherit with PropagationFlags.None applies the rule to
            // the folder, its subfolders and its files.
            security.AddAccessRule(new FileSystemAccessRule(user.User,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            // Until this call the rule exists only in the in-memory security object.
            directory.SetAccessControl(security);
        }
    }
}
