/*
 * Gets Windows identities from tokens. One method walks the sessions listed by SessionInfo, keeps
 * the active ones that have a user name, and builds an identity from each session's user token.
 * The other builds an identity from a process's token. Every token handle opened here is closed in
 * a finally once the identity has been built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MIROVIA.BrareNor.SystemInformation.Common.Secutiry;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// ログオンユーザとプロセスの所有ユーザを取得するクラス（Windows の WTS / プロセストークンを使用）
    /// </summary>
    public static class SessionUtils
    {
        /// <summary>
        /// These are the access rights requested from OpenProcessToken: query plus duplicate.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_DUPLICATE = 0x0002;

        /// <summary>
        /// UserSessionProcess also uses this. It needs the privilege to act as part of the
        /// operating system, as held by a service running as LocalSystem, and without it the call
        /// fails.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// アクティブなセッションにログオンしているユーザ（セッションごとに 1 件）
        /// </summary>
        /// <returns>ログオンユーザの一覧（いなければ空）</returns>
        public static WindowsIdentity[] GetLogonUserSids()
        {
            var users = new List<WindowsIdentity>();
            foreach (var session in SessionInfo.GetSessionInfoExLevel1List())
            {
                // Disconnected or idle sessions, and sessions without a user name, are skipped.
                if (session.SessionState != SessionInfo.WTS_CONNECTSTATE_CLASS.WTSActive
                    || string.IsNullOrEmpty(session.UserName))
                {
                    continue;
                }

                // A session whose token cannot be obtained is skipped rather than failing the
                // whole list.
                if (!WTSQueryUserToken(session.SessionId, out IntPtr token)) { continue; }
                try
                {
                    users.Add(new WindowsIdentity(token));
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            return users.ToArray();
        }

        /// <summary>
        /// プロセスを実行しているユーザ
        /// </summary>
        /// <returns>ユーザ（トークンが開けない場合は null）</returns>
        public static WindowsIdentity GetUserFromProcess(this Process process)
        {
            // This returns null when the token cannot be opened, but reading process.Handle can
            // itself throw when the process cannot be opened.
            if (!OpenProcessToken(process.Handle, TOKEN_QUERY | TOKEN_DUPLICATE, out IntPtr token)) { return null; }
            try
            {
                return new WindowsIdentity(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
