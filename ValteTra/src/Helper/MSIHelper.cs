/*
 * Expands Windows Installer folder property names inside a string into this machine's folder
 * paths. It uses plain case-sensitive substring replacement in a fixed order.
 */
using System;

namespace ValteTra.Helper
{
    /// <summary>
    /// Helper functions for Microsoft Installation.
    /// </summary>
    public static class MSIHelper
    {
        public static string SetMSIProperties(this string value)
        {
            value = value.Replace("ProgramFilesFolder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            if(WowHelper.Is64BitOperatingSystem)
            {
                // A 32-bit process on a 64-bit system gets "Program Files (x86)" for ProgramFiles,
                // so dropping the suffix yields the 64-bit folder. For example,
                // "ProgramFiles64Folder\App" becomes "C:\Program Files\App" when ProgramFiles is
                // "C:\Program Files (x86)".
                value = value.Replace("ProgramFiles64Folder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace("Program Files (x86)", "Program Files"));
            }
            else
            {
                value = value.Replace("ProgramFiles64Folder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }
            value = value.Replace("CommonAppDataFolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            value = value.Replace("WindowsFolder", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            value = value.Replace("CommonFilesFolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
            value = value.Replace("SystemFolder", Environment.GetFolderPath(Environment.SpecialFolder.System));
            // If TEMP is unset, the replacement value is null, which removes the token.
            value = value.Replace("TempFolder", Environment.GetEnvironmentVariable("TEMP"));
            return value;
        }

    }
}
