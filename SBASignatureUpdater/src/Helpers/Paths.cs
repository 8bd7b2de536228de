using System;
using Microsoft.Win32;

namespace SBASignatureUpdater.Helpers
{
    public static class Paths
    {
        #region Constants

        private const string _updaterInstallDirRegistryPath = @"WeldeVel\Endpoint Security\TPCommon\Updater";

        private const string _updaterExecutePathRegistryName = @"UpdaterExecutePath";

        private const string _updaterVersionRegistryName = @"UpdaterVersion";

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the updater executable path
        /// </summary>
        public static string UpdaterPath
        {
            get
            {
                // Both the 32-bit Software key and the subkey may be missing; a missing subkey
                // gives null, but a missing Software key throws here.
                using (var software = OpenKey_Software_x86())
                {
                    return (string)software.GetValueByPath(_updaterInstallDirRegistryPath, _updaterExecutePathRegistryName);
                }
            }
        }

        /// <summary>
        /// Gets the updater version value
        /// </summary>
        public static string UpdaterVersion
        {
            get
            {
                return (string)OpenKey_Software_x86().GetValueByPath(_updaterInstallDirRegistryPath, _updaterVersionRegistryName);
            }
        }

        /// <summary>
        /// Returns true if running on 64b process
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                // Pointer size is 8 bytes only in a 64-bit process.
                return IntPtr.Size == 8;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the 32-bit Software key
        /// </summary>
        /// <param name="writable">Bool indicates weather to open key in writable mode</param>
        /// <returns>May return null key if the key was not found</returns>
        public static RegistryKey OpenKey_Software_x86(bool writable = false)
        {
            if (Is64BitProcess)
            {
                // A 64-bit process must open Wow6432Node explicitly to see the 32-bit view of the
                // registry.
                return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", writable);
            }

            return Registry.LocalMachine.OpenSubKey("SOFTWARE", writable);
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Reads a value from the registry
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="path">The path to the value</param>
        /// <param name="valueName">The name of the value</param>
        /// <returns>Returns the value, return null if value does not exist</returns>
        public static object GetValueByPath(this RegistryKey key, string path, string valueName)
        {
            // The subkey is disposed after reading; the caller still owns the key passed in.
            using (var registryKey = key.OpenSubKey(path))
            {
                return registryKey == null ? null : registryKey.GetValue(valueName);
            }
        }

        #endregion
    }
}
