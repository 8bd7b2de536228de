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
        public static extern IntPtr FreeSid(IntPtr p);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool RevertToSelf();
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr h, uint a, out IntPtr t);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenThreadToken(IntPtr h, uint a, bool self, out IntPtr t);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateSelf(SECURITY_IMPERSONATION_LEVEL l);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr t);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string s, string n, ref LUID l);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool PrivilegeCheck(IntPtr t, ref PRIVILEGE_SET s, out bool r);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr t, bool d, ref TOKEN_PRIVILEGE n, int l, out TOKEN_PRIVILEGE p, ref int r);
    }
}
