/*
 * Tells whether the console session's screen is locked by asking Windows Terminal Services for
 * extended session information. IsLock takes the active console session id, queries
 * WTSSessionInfoEx for that session through WTSQuerySessionInformationW, and maps the returned
 * buffer onto WTSINFOEXW. The nested structs mirror the native WTSINFOEX layout field for field,
 * but the level-1 SessionFlags is the only value read.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyBox
{
    //屏幕状态类
    public class ScreenStatus
    {
        #region 复杂结构体
        /// <summary>
        /// Explicit offsets overlay the two 32-bit halves on QuadPart, as in the Win32 union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct LARGE_INTEGER
        {
            /// <summary>
            /// These private fields are never read here. The struct only reserves 8 bytes inside
            /// WTSINFOEX_LEVEL1_W.
            /// </summary>
            [FieldOffset(0)]
            private UInt32 LowPart;
            [FieldOffset(4)]
            private Int32 HighPart;
            [FieldOffset(0)]
            private Int64 QuadPart;
        }

        /// <summary>
        /// Level names the valid member of Data. IsLock reads Data only when Level is 1.
        /// </summary>
        public struct WTSINFOEXW
        {
            public Int32 Level;
            /// <summary>
            /// Data is a nested struct, so it is marshaled inline, directly after the 4-byte Level.
            /// </summary>
            public WTSINFOEX_LEVEL_W Data;
        }


        // StructLayout 设置内存对齐
        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTSINFOEX_LEVEL1_W
        {
            public int SessionId;
            public WTS_CONNECTSTATE_CLASS SessionState;
            /// <summary>
            /// IsLock compares this value to 1 to decide whether the screen is unlocked.
            /// </summary>
            public int SessionFlags;
            /// <summary>
            /// String lengths are fixed sizes taken from the Win32 structure; changing them shifts
            /// every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
            public string DomainName;
            /// <summary>
            /// These five 8-byte times and the counters below are mapped but not used.
            /// </summary>
            public LARGE_INTEGER LogonTime;
            public LARGE_INTEGER ConnectTime;
            public LARGE_INTEGER DisconnectTime;
            public LARGE_INTEGER LastInputTime;
            public LARGE_INTEGER CurrentTime;
            public uint IncomingBytes;
            public uint OutgoingBytes;
            public uint IncomingFrames;
            public uint OutgoingFrames;
            public uint IncomingCompressedBytes;
            public uint OutgoingCompressedBytes;
        }
        #endregion
        /// <summary>
        /// Stands for the native union, which has one member, so its layout is just the level-1
        /// struct.
        /// </summary>
        public struct WTSINFOEX_LEVEL_W
        {
            public WTSINFOEX_LEVEL1_W WTSInfoExLevel1;
        }

        /// <summary>
        /// Members take implicit values from 0 in declaration order, so WTSSessionInfoEx is 25.
        /// Inserting or reordering members changes the number sent to WTSQuerySessionInformationW.
        /// </summary>
        public enum WTS_INFO_CLASS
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
        /// <summary>
        /// Implicit values run from WTSActive = 0 to WTSInit = 9, and SessionState is marshaled
        /// from the native integer by this order.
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

        #region 外部API
        // WTSQuerySessionInformationW 查询会话信息, 只要知道相应的会话 ID, 就能用本函数查询所需的信息。
        [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode)]
        public static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass,
                      ref IntPtr ppBuffer, ref uint pBytesReturned);



        // WTSFreeMemory 释放函数调用后的缓存（memory）。
        [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode)]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        // WTSGetActiveConsoleSessionId 取得当前连接到指定终端的会话的会话ID。
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint WTSGetActiveConsoleSessionId();
        #endregion

        /// <summary>
        /// 屏幕是否锁定
        /// </summary>
        public static bool IsLock
        {
            // Any failure, or flags other than 1, reports the screen as locked, so callers fall
            // back to the locked-screen behaviour.
            get
            {
                try
                {
                    var dwSessionId = WTSGetActiveConsoleSessionId();
                    // 初始化变量
                    uint returned = 0;
                    // Starting at 0 means a Level other than 1 falls through to the locked result.
                    var sessionFlags = 0;

                    // 现在 queryPtr 是 IntPtr.Zero
                    IntPtr queryPtr=IntPtr.Zero;
                    // IntPtr.Zero as the server handle means the local server. The bool result is
                    // ignored.
                    WTSQuerySessionInformationW(IntPtr.Zero, dwSessionId, WTS_INFO_CLASS.WTSSessionInfoEx, ref queryPtr, ref returned);

                    // A failed query leaves queryPtr zero, which throws here and is reported as
                    // locked.
                    var sessionInfo =(WTSINFOEXW)Marshal.PtrToStructure(queryPtr, typeof(WTSINFOEXW));
                    // Only the level-1 layout is defined, so other levels leave sessionFlags at 0.
                    if (sessionInfo.Level == 1)
                    {
                        sessionFlags = sessionInfo.Data.WTSInfoExLevel1.SessionFlags;
                    }

                    // A SessionFlags value of 1 is treated as unlocked; every other value counts
                    // as locked.
                    if (sessionFlags == 1)
                    {
                        //屏幕已解锁
                        return false;
                    }
                }
                catch (Exception)
                {
                }
                //屏幕已锁定
                return true;
            }
        }

    }
}
