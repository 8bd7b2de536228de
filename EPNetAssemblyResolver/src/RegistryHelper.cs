/*
 * Opens the 32-bit view of HKEY_LOCAL_MACHINE\SOFTWARE from either process bitness and reads one
 * value from a subkey.
 */
using Microsoft.Win32;

namespace EPNetAssemblyResolver
{
    internal static class RegistryHelper
    {
        private static bool Is64BitProcess
        {
            get { return System.IntPtr.Size == 8; }
        }

        public static RegistryKey OpenKey_Software_x86(bool writable = false)
        {
            // A pointer size of 8 bytes marks a 64-bit process, which must go through Wow6432Node
            // to reach the 32-bit keys.
            if (Is64BitProcess)
            {
                return Registry.LocalMachine.OpenSubKey("SOFTWARE" + "\\" + "Wow6432Node", writable);
            }
            else
            {
                return Registry.LocalMachine.OpenSubKey("SOFTWARE", writable);
            }
        }

        public static object GetValueByPath(this RegistryKey key, string path, string valueName)
        {
            // Returns null for a missing subkey or value, and the subkey is closed before
            // returning.
            using (RegistryKey k = key.OpenSubKey(path))
            {
                return k == null ? null : k.GetValue(valueName);
            }
        }
    }
}
