/*
 * Holds registry key paths and value names used across the program, plus a WMI event query that
 * fires when one value under HKEY_LOCAL_MACHINE changes.
 */
namespace ValteTra
{
    using System;

    internal class Constants
    {
        public const String EpsRWRegistryPath = "WeldeVelRW\\Endpoint Security";
        public const String EPSRegistryPath = "WeldeVel\\Endpoint Security";
        public const String InstallDirRegistryPath = "WeldeVel\\Endpoint Security\\TPCommon";
        public const String InstallDirRegistryName = "InstallDir";
        /// <summary>
        /// Unlike the relative paths above, this one starts with the hive name.
        /// </summary>
        public const String SessionManagerRegistryPath = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager"; 
        public const String PendingFilesRegistryName = "PendingFileRenameOperations";
        /// <summary>
        /// WQL for RegistryValueChangeEvent; the first two parts are verbatim strings, so the
        /// doubled backslashes reach WQL as its own string escapes.
        /// </summary>
        public const String QueryValbezaStarted = @"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                              @"AND KeyPath = 'SOFTWARE\\WeldeVelRW\\Endpoint Security' " +
                                              "AND ValueName='ValbezaConfiguration'";
    }
}
