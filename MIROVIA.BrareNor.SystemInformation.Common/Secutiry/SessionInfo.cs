/*
 * Calls Remote Desktop Services functions in wtsapi32 to list the sessions on the local server and
 * to read each session's extended level-1 details, including its lock flag. GetSessionIds gets
 * session IDs from WTSEnumerateSessions. Each ID is then queried with WTSQuerySessionInformation
 * for WTSSessionInfoEx. The native buffer is copied into managed structs with
 * Marshal.PtrToStructure, and WTSFreeMemory then releases it. The static constructor checks the OS
 * version once, and that result decides how the raw lock flag maps to LockState.
 * GetSessionInfoExLevel1List chains these steps and logs its progress through the LoggingService
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MIROVIA.BrareNor.SystemInformation.Common.Secutiry
{
    public static class SessionInfo
    {
        #region DLL_CALL

        // WTSEnumerateSessions
        [DllImport("wtsapi32.dll", SetLastError = false)]
        public static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            UInt32 reserved,
            UInt32 version,
            out IntPtr ppSessionInfo,
            out UInt32 pCount
            );

        //WTSFreeMemory
        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /* WTSQuerySessionInformation is used to get WTSINFO or WTSINFOEX or WTSClientAddress. */
        [DllImport("wtsapi32.dll")]
        static extern int WTSQuerySessionInformation(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)]
            UInt32 SessionId,
            [MarshalAs(UnmanagedType.U4)]
            WTS_INFO_CLASS WTSInfoClass,
            out IntPtr ppBuffer,
            [MarshalAs(UnmanagedType.U4)]
            out UInt32 pBytesReturned
        );

        /// Frees arrays of WTS_SESSION_INFO_1 or WTS_PROCESS_INFO_EX entries; a buffer from
        /// WTSQuerySessionInformation is freed with WTSFreeMemory.
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemoryEx(
            WTS_TYPE_CLASS WTSTypeClass,
            IntPtr pMemory,
            uint NumberOfEntries
        );

        #endregion

        #region Struct

        /// <summary>
        /// Level tells which member of the native union is filled; callers here accept only level
        /// 1.
        /// </summary>
        private struct WTSINFOEX
        {
            public uint Level;

            public uint Reserved;

            public WTSINFOEX_LEVEL Data;
        }

        /// <summary>
        /// Models the native union with its level-1 member only, so Data is always read as level 1
        /// and callers must check Level before trusting it.
        /// </summary>
        private struct WTSINFOEX_LEVEL
        {
            public WTSINFOEX_LEVEL1 WTSInfoExLevel1;
        }

        /// <summary>
        /// ByValTStr with SizeConst lays each string out as a fixed inline character array, so
        /// changing a size or the field order shifts the offset of every later field.
        /// </summary>
        public struct WTSINFOEX_LEVEL1
        {
            /// <summary>
            /// セッションのID。
            /// </summary>
            public uint SessionId;

            /// <summary>
            /// セッションの現在の状態。
            /// </summary>
            public WTS_CONNECTSTATE_CLASS SessionState;

            /// <summary>
            /// このセッションが、Windows 2008 R2 以降では、セッションのロック状態を示す値。
            /// </summary>
            public int SessionFlags;

            /// <summary>
            /// セッションに関連付けられたWindow stationの名前。
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string WinStationName;

            /// <summary>
            /// このユーザーに関連するWindows NTユーザーアカウントのユーザー名。
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;

            /// <summary>
            /// このユーザーが属するクライアントドメインの名前。
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
            public string DomainName;

            public int Unknown;

            /// <summary>
            /// ユーザーのFILETIMEのログオンがセッションを時間。
            /// </summary>
            public Int64 LogonTime;

            /// <summary>
            /// ユーザーのFILETIMEのログオンがセッション時間に接続しました。
            /// </summary>
            public Int64 ConnectTime;

            /// <summary>
            /// ユーザーのFILETIMEのログオンは、セッション時間から切断さ。
            /// </summary>
            public Int64 DisconnectTime;

            /// <summary>
            /// ユーザーの最後の入力は、インタラクティブなセッションに適用され、
            /// セッションの場合はFILETIME、最後の入力時刻がゼロセッション時間。
            /// </summary>
            public Int64 LastInputTime;

            /// <summary>
            /// サーバーの時刻に現在のFILETIME。
            /// </summary>
            public Int64 CurrentTime;

            /// <summary>
            /// このセッション内の各PDUのWTSWINFO構造に設定されている圧縮されていないバイト数。
            /// クライアントからサーバーのデータは、この値に含まれていません。
            /// </summary>
            public int IncomingBytes;

            /// <summary>
            /// セッション内の各PDUのWTSWINFO構造に設定されている圧縮されていないバイト数。
            /// 出力バイトに複数回送信する必要があるそのセッション中のWTS PDUは、二度カウントされます。
            /// </summary>
            public int OutgoingBytes;

            /// <summary>
            /// セッション内の各PDUのWTSWINFO構造に設定され、プロトコル固有のフレームの数。
            /// 出力フレームとサーバーからクライアントの間でバッファリング操作はカウントされません。
            /// </summary>
            public int IncomingFrames;

            /// <summary>
            /// このセッション内の各PDUのWTSWINFO構造に設定され、プロトコル固有のフレームの数。
            /// 出力のフレームは、複数回送信する必要があるPDUのフレームを繰り返さ。
            /// </summary>
            public int OutgoingFrames;

            /// <summary>
            /// このセッション内の各PDUのWTSWINFO構造に設定されている圧縮されたバイト数。
            /// クライアントからサーバーのデータは、この値に含まれていません。
            /// </summary>
            public int IncomingCompressedBytes;

            /// <summary>
            /// セッション内の各PDUのWTSWINFO構造に設定されている圧縮されたバイト数。
            /// 出力バイトに複数回送信する必要があるそのセッション中のWTS PDUは、二度カウントされます。
            /// </summary>
            public int OutgoingCompressedBytes;
        };

        /// <summary>
        /// One entry of the WTSEnumerateSessions array; WinStationName is a pointer that is
        /// marshaled into a managed string.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public uint SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string WinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        #endregion

        #region enum

        /// <summary>
        /// Unknown (0) is returned when a query fails, when Level is not 1, or when the raw flag is
        /// neither 0 nor 1.
        /// </summary>
        public enum LockState
        {
            Unknown = 0,
            Locked,
            Unlocked
        }

        /// <summary>
        /// Members take the positions 0 to 9, which are the integer values SessionState is read as,
        /// so their order must not change.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Passed by position, so WTSSessionInfoEx goes to the API as 25; inserting or reordering
        /// members changes what is requested.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        private enum WTS_TYPE_CLASS
        {
            WTSTypeProcessInfoLevel0,
            WTSTypeProcessInfoLevel1,
            WTSTypeSessionInfoLevel1
        }

        #endregion

        /// <summary>
        /// WTSQuerySessionInformation is declared to return int here, and zero means failure.
        /// </summary>
        private const int FALSE = 0;
        private static bool _is_win7 = false;

        /*WTS_CURRENT_SERVER_HANDLE*/
        static readonly IntPtr WTS_CURRENT_SERVER = IntPtr.Zero;

        /*_WTS_SESSIONSTATE*/
        private const int WTS_SESSIONSTATE_LOCK = 0x00000000;
        /// <summary>
        /// Raw SessionFlags values; ConvertSessionFlags decides which of them means locked.
        /// </summary>
        private const int WTS_SESSIONSTATE_UNLOCK = 0x00000001;

        /// <summary>
        /// Matches exactly version 6.1; for example, 6.1 sets _is_win7 to true, while 6.2 or 10.0
        /// leaves it false.
        /// </summary>
        static SessionInfo()
        {
            var osVer = Environment.OSVersion;
            _is_win7 = (osVer.Platform == PlatformID.Win32NT)
                    && (osVer.Version.Major == 6 && osVer.Version.Minor == 1);
        }

        public static LockState GetSessionLockState(uint session_id)
        {
            IntPtr ppSession;
            uint Count;

            // Count receives the size of the returned buffer in bytes, which is not needed after
            // the struct copy.
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER, session_id, WTS_INFO_CLASS.WTSSessionInfoEx, out ppSession, out Count) == FALSE)
            {
                return LockState.Unknown;
            }

            // A single copy reads the Level header and the level-1 data together.
            WTSINFOEX infoex = (WTSINFOEX)Marshal.PtrToStructure(ppSession, typeof(WTSINFOEX));

            // When this check returns early, the buffer is not passed to WTSFreeMemory.
            if (infoex.Level != 1)
            {
                return LockState.Unknown;
            }

            int lockState = infoex.Data.WTSInfoExLevel1.SessionFlags;

            // Freed only after SessionFlags has been copied into a local variable.
            WTSFreeMemory(ppSession);

            return ConvertSessionFlags(lockState);
        }

        /// <summary>
        /// The mapping is reversed on version 6.1: a raw 0 gives Unlocked there and Locked on other
        /// versions, and a raw 1 gives the opposite.
        /// </summary>
        public static LockState ConvertSessionFlags(int lock_state)
        {
            if (_is_win7)
            {
                switch (lock_state)
                {
                    case WTS_SESSIONSTATE_LOCK: return LockState.Unlocked;
                    case WTS_SESSIONSTATE_UNLOCK: return LockState.Locked;
                    default: return LockState.Unknown;
                }
            }
            else
            {
                switch (lock_state)
                {
                    case WTS_SESSIONSTATE_LOCK: return LockState.Locked;
                    case WTS_SESSIONSTATE_UNLOCK: return LockState.Unlocked;
                    default: return LockState.Unknown;
                }
            }
        }

        /// <summary>
        /// infoLevel1 is overwritten only when true is returned; on false it keeps the caller's
        /// value.
        /// </summary>
        public static bool GetSessionInfoExLevel1(uint session_id, ref WTSINFOEX_LEVEL1 infoLevel1)
        {
            IntPtr ppSession = IntPtr.Zero;
            uint Count = 0;

            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER, session_id, WTS_INFO_CLASS.WTSSessionInfoEx, out ppSession, out Count) == FALSE)
            {
                return false;
            }

            WTSINFOEX infoex = (WTSINFOEX)Marshal.PtrToStructure(ppSession, typeof(WTSINFOEX));

            if (infoex.Level != 1)
            {
                return false;
            }

            // PtrToStructure already copied the strings into managed memory, so infoLevel1 stays
            // valid after the buffer is freed.
            infoLevel1 = infoex.Data.WTSInfoExLevel1;

            WTSFreeMemory(ppSession);

            return true;
        }

        /// <summary>
        /// Calls outFunc 20 times: a begin marker, one "Name: value" line for each of the 18
        /// fields, and an end marker.
        /// </summary>
        public static void OutputSessionInfoExLevel1(WTSINFOEX_LEVEL1 infoLevel1, Action<string> outFunc)
        {
            outFunc(@"WTSInfoExLevel1 out begin");

            outFunc(string.Format("{0}: {1}", "SessionId", infoLevel1.SessionId));
            outFunc(string.Format("{0}: {1}", "SessionState", infoLevel1.SessionState));
            outFunc(string.Format("{0}: {1}", "SessionFlags", infoLevel1.SessionFlags));
            outFunc(string.Format("{0}: {1}", "WinStationName", infoLevel1.WinStationName));
            outFunc(string.Format("{0}: {1}", "UserName", infoLevel1.UserName));
            outFunc(string.Format("{0}: {1}", "DomainName", infoLevel1.DomainName));
            outFunc(string.Format("{0}: {1}", "Unknown", infoLevel1.Unknown));
            // FromFileTime converts to local time and throws ArgumentOutOfRangeException for a
            // negative value.
            outFunc(string.Format("{0}: {1}", "LogonTime", DateTime.FromFileTime(infoLevel1.LogonTime)));
            outFunc(string.Format("{0}: {1}", "ConnectTime", DateTime.FromFileTime(infoLevel1.ConnectTime)));
            outFunc(string.Format("{0}: {1}", "DisconnectTime", DateTime.FromFileTime(infoLevel1.DisconnectTime)));
            outFunc(string.Format("{0}: {1}", "LastInputTime", DateTime.FromFileTime(infoLevel1.LastInputTime)));
            outFunc(string.Format("{0}: {1}", "CurrentTime", DateTime.FromFileTime(infoLevel1.CurrentTime)));
            outFunc(string.Format("{0}: {1}", "IncomingBytes", infoLevel1.IncomingBytes));
            outFunc(string.Format("{0}: {1}", "OutgoingBytes", infoLevel1.OutgoingBytes));
            outFunc(string.Format("{0}: {1}", "IncomingFrames", infoLevel1.IncomingFrames));
            outFunc(string.Format("{0}: {1}", "OutgoingFrames", infoLevel1.OutgoingFrames));
            outFunc(string.Format("{0}: {1}", "IncomingCompressedBytes", infoLevel1.IncomingCompressedBytes));
            outFunc(string.Format("{0}: {1}", "OutgoingCompressedBytes", infoLevel1.OutgoingCompressedBytes));

            outFunc(@"WTSInfoExLevel1 out end");
        }

        /// <summary>
        /// Appends to the caller's list without clearing it; on failure it returns false and leaves
        /// the list unchanged.
        /// </summary>
        public static bool GetSessionIds(ref List<uint> sessionIds)
        {
            // セッション情報を取得
            IntPtr pSessionInfo;
            uint pCount;
            // Server handle zero means the local server; reserved must be 0 and version must be 1.
            if (!WTSEnumerateSessions(
                IntPtr.Zero,
                0,
                1,
                out pSessionInfo,
                out pCount))
            {
                return false;
            }

            // The stride between array entries is the marshaled size of one WTS_SESSION_INFO.
            int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            var current = pSessionInfo;

            // セッション情報をリストに変換
            var info = new WTS_SESSION_INFO();
            for (int i = 0; i < pCount; i++)
            {
                info = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                    current, typeof(WTS_SESSION_INFO));

                current += dataSize;
                sessionIds.Add(info.SessionID);
            }

            // One WTSFreeMemory call releases the whole array, after every entry has been copied.
            WTSFreeMemory(pSessionInfo);

            return true;
        }

        /// <summary>
        /// Never returns null; if enumeration fails the list is empty, and sessions whose query
        /// fails are left out.
        /// </summary>
        public static List<WTSINFOEX_LEVEL1> GetSessionInfoExLevel1List()
        {
            var logger = MIROVIA.BrareNor.SystemInformation.Common.Logger.LoggingService.GetInstance();
            logger.PrintDebugLog("GetSessionInfoExLevel1List begin");

            var list = new List<WTSINFOEX_LEVEL1>();
            var sessionIds = new List<uint>();
            if (GetSessionIds(ref sessionIds))
            {
                logger.PrintDebugLog($"GetSessionInfoExLevel1List 1 {(sessionIds?.Count??-1)}");

                foreach (var sessionId in sessionIds)
                {
                    var infoLevel1 = new WTSINFOEX_LEVEL1();
                    if (GetSessionInfoExLevel1(sessionId, ref infoLevel1))
                    {
                        logger.PrintDebugLog($"GetSessionInfoExLevel1List 2");
                        list.Add(infoLevel1);
                    }
                    else
                    {
                        logger.PrintDebugLog($"GetSessionInfoExLevel1List 3");
                    }
                }
            }

            logger.PrintDebugLog("GetSessionInfoExLevel1List end");
            return list;
        }
    }
}
