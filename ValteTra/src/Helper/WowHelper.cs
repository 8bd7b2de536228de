using System;
using ValteTra.NativeCode;

namespace ValteTra.Helper
{
    /// <summary>
    /// Turns off WOW64 file-system redirection for its scope, so that a 32-bit process on 64-bit
    /// Windows reaches the real path; elsewhere it does nothing.
    /// </summary>
    public class WowHelper : IDisposable
    {
        private IntPtr _oldValue;
        private readonly bool _disabled;

        public static bool Is64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public WowHelper(string path)
        {
            if (Is64BitOperatingSystem && !Is64BitProcess)
            {
                _disabled = Kernel32.Wow64DisableWow64FsRedirection(ref _oldValue);
            }
        }

        public void Dispose()
        {
            if (_disabled)
            {
                Kernel32.Wow64RevertWow64FsRedirection(_oldValue);
            }
        }
    }
}
