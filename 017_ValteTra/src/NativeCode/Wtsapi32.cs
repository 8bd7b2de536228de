using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class Wtsapi32
    {
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool WTSQuerySessionInformation(IntPtr s, uint id, WTS_INFO_CLASS c, out IntPtr b, out uint n);
        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr p);
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint id, out IntPtr t);
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool WTSEnumerateSessions(IntPtr s, int r, int v, ref IntPtr p, ref int c);
    }
}
