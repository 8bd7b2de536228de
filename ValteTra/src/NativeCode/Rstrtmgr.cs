/*
 * P/Invoke bindings for the Windows Restart Manager, which reports the processes and services
 * holding given files. A session runs in order: RmStartSession, RmRegisterResources, RmGetList,
 * then RmEndSession. These functions return a Win32 error code (0 on success) instead of setting
 * the last error, so SetLastError is not used.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class Rstrtmgr
    {
        /// <summary>
        /// RmGetList fills reasons with these flags; None means the listed processes can be shut
        /// down without a reboot.
        /// </summary>
        [Flags]
        public enum REBOOT_REASON : uint
        {
            RmRebootReasonNone = 0,
            RmRebootReasonPermissionDenied = 1,
            RmRebootReasonSessionMismatch = 2,
            RmRebootReasonCriticalProcess = 4,
            RmRebootReasonCriticalService = 8,
            RmRebootReasonDetectedSelf = 16,
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }
        /// <summary>
        /// The fixed inline strings of 256 and 64 characters match the native name buffers, each
        /// including its terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct RM_PROCESS_INFO { public RM_UNIQUE_PROCESS Process; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName; public int ApplicationType; public uint AppStatus; public uint TSSessionId; [MarshalAs(UnmanagedType.Bool)] public bool bRestartable; }
        /// <summary>
        /// sessionFlags must be 0. The session handle is valid only until RmEndSession.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        public static extern int RmStartSession(out uint sessionHandle, int sessionFlags, string key);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        public static extern int RmRegisterResources(uint sessionHandle, uint nFiles, string[] fileNames, uint nApplications, [In] RM_UNIQUE_PROCESS[] applications, uint nServices, string[] serviceNames);
        /// <summary>
        /// Callers usually first pass count 0 and a null array, which fails with ERROR_MORE_DATA
        /// (234) and puts the required size in needed. They then allocate that many entries and
        /// call again.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        public static extern int RmGetList(uint sessionHandle, out uint needed, ref uint count, [In, Out] RM_PROCESS_INFO[] info, ref uint reasons);
        /// <summary>
        /// Ends the session and frees its resources once the session has started.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        public static extern int RmEndSession(uint sessionHandle);
    }
}
