/*
 * P/Invoke bindings for Remote Desktop Services sessions: enumerating them, reading a session's
 * user and domain names, and getting its user token.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class Wtsapi32
    {
        /// <summary>
        /// The buffer is allocated by the system and must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr buffer, out uint bytesReturned);
        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr memory);
        /// <summary>
        /// This needs the caller to run as LocalSystem. The token returned is closed with
        /// Kernel32.CloseHandle.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
        /// <summary>
        /// reserved must be 0 and version 1. sessionInfo receives count WTS_SESSION_INFO entries
        /// laid out back to back, and they are freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr sessionInfo, ref int count);
    }
}
