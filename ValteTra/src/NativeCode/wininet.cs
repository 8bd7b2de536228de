/*
 * P/Invoke bindings for WinINet per-connection options, which read and change a connection's proxy
 * settings. InternetSetOption has two overloads: one takes the option list by ref for
 * INTERNET_OPTION_PER_CONNECTION_OPTION. The other takes a raw pointer, where IntPtr.Zero with
 * length 0 is enough for the SETTINGS_CHANGED and REFRESH notifications.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class wininet
    {
        public enum OptionType
        {
            INTERNET_PER_CONN_PROXY_BYPASS = 3,
        }
        public enum InternetOptionActions
        {
            INTERNET_OPTION_REFRESH = 37,
            INTERNET_OPTION_SETTINGS_CHANGED = 39,
            INTERNET_OPTION_PER_CONNECTION_OPTION = 75,
        }
        /// <summary>
        /// A union of value kinds, where dwOption decides which field is valid. For the bypass
        /// option, szValue points to a string.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InternetPerConnOptionValue { [FieldOffset(0)] public int dwValue; [FieldOffset(0)] public IntPtr szValue; [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME ftValue; }
        [StructLayout(LayoutKind.Sequential)]
        public struct InternetPerConnOption { public OptionType dwOption; public InternetPerConnOptionValue Value; }
        /// <summary>
        /// dwSize must be the marshalled size of this struct. pOptions points to unmanaged memory
        /// holding dwOptionCount InternetPerConnOption entries, which the caller allocates and
        /// frees. A null pszConnection selects the LAN connection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct InternetPerConnOptionList { public int dwSize; public IntPtr pszConnection; public int dwOptionCount; public int dwOptionError; public IntPtr pOptions; }
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool InternetSetOption(IntPtr hInternet, InternetOptionActions option, ref InternetPerConnOptionList optionList, int bufferLength);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool InternetSetOption(IntPtr hInternet, InternetOptionActions option, IntPtr buffer, int bufferLength);
        /// <summary>
        /// bufferLength goes in as the size of the list and comes back as the number of bytes used.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool InternetQueryOption(IntPtr hInternet, InternetOptionActions option, ref InternetPerConnOptionList optionList, ref int bufferLength);
    }
}
