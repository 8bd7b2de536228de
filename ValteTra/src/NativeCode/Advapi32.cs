/*
 * P/Invoke signatures for advapi32 security calls: opening tokens, impersonation and its reversal,
 * and privilege lookup, check and adjustment. SetLastError is set on each one, so after a false
 * return callers can read the Win32 error with Marshal.GetLastWin32Error. The structs these calls
 * take are defined in NativeTypes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class Advapi32
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr FreeSid(IntPtr pSid);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool RevertToSelf();
        /// <summary>
        /// The token comes back as a raw IntPtr, so the caller must release it with
        /// Kernel32.CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenThreadToken(IntPtr threadHandle, uint desiredAccess, bool openAsSelf, out IntPtr tokenHandle);
        /// <summary>
        /// Gives the calling thread an impersonation token copied from the process token, which
        /// RevertToSelf later drops.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateSelf(SECURITY_IMPERSONATION_LEVEL impersonationLevel);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr tokenHandle);
        /// <summary>
        /// CharSet.Unicode binds the wide variant. A null systemName looks the privilege up on the
        /// local system.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string systemName, string name, ref LUID luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool PrivilegeCheck(IntPtr clientToken, ref PRIVILEGE_SET requiredPrivileges, out bool pfResult);
        /// <summary>
        /// TOKEN_PRIVILEGE holds a single LUID_AND_ATTRIBUTES, so each call changes one privilege,
        /// and bufferLength is the marshalled size of that struct.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGE newState, int bufferLength, out TOKEN_PRIVILEGE previousState, ref int returnLength);
    }
}
