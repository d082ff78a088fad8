/*
 * Starts a process as the user of the console session, from a process allowed to query user
 * tokens. It takes the active console session, gets its user token, duplicates it into a primary
 * token, builds that user's environment block and calls CreateProcessAsUser on the interactive
 * desktop. Each failing step returns false without throwing. The finally releases whatever handles
 * and blocks were obtained.
 */
using System;
using System.Runtime.InteropServices;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// サービス（SYSTEM）からコンソールセッションのユーザとしてプロセスを起動するクラス
    /// </summary>
    public static class UserSessionProcess
    {
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        /// <summary>
        /// These are Windows SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values.
        /// CreateProcessAsUser needs a primary token, which the user token is duplicated into.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this when no session is attached to the console,
        /// for example during a session switch.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        /// <summary>
        /// Field order and types must follow the native STARTUPINFO layout, because the struct is
        /// passed by reference to CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        /// <summary>
        /// コマンドラインをコンソールセッションのユーザで起動する
        /// </summary>
        /// <param name="commandLine">実行ファイル（引数付き可）</param>
        /// <returns>起動できた場合 true</returns>
        public static bool Launch(this string commandLine)
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            // With no console session there is nothing to launch into.
            if (sessionId == INVALID_SESSION_ID) { return false; }

            // Zero marks a handle not yet obtained, so the finally releases only what was created
            // before an early return.
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                if (!SessionUtils.WTSQueryUserToken(sessionId, out userToken)) { return false; }
                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken)) { return false; }
                // Passing inherit as false builds the user's own environment rather than a copy of
                // this process's variables.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false)) { return false; }

                // Naming winsta0\default puts the new process on the interactive desktop the user
                // sees, instead of the calling process's desktop.
                var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                // cb must hold the struct's marshaled size, so it is computed after the
                // initializer.
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                // A null applicationName makes the first token of commandLine the executable.
                // CREATE_UNICODE_ENVIRONMENT matches the Unicode block from
                // CreateEnvironmentBlock. A null currentDirectory uses the caller's directory.
                if (!CreateProcessAsUser(primaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    return false;
                }

                // The process keeps running; only the returned handles are closed, since nothing
                // here waits on it.
                SessionUtils.CloseHandle(processInfo.hThread);
                SessionUtils.CloseHandle(processInfo.hProcess);
                return true;
            }
            finally
            {
                // Releases run in the reverse order of creation.
                if (environment != IntPtr.Zero) { DestroyEnvironmentBlock(environment); }
                if (primaryToken != IntPtr.Zero) { SessionUtils.CloseHandle(primaryToken); }
                if (userToken != IntPtr.Zero) { SessionUtils.CloseHandle(userToken); }
            }
        }
    }
}
