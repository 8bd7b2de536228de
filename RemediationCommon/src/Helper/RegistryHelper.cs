/*
 * Reads and writes Remediation settings in the 32-bit Software registry view through
 * ValteTra.Helper.RegistryHelper, and builds library paths under the TPCommon directory.
 * UpdateHiddenButtonsUIConfiguration reads the DisplayHiddenButtons string, passes it to
 * GetHiddenButtonsUIConfiguration to add or remove letters, and writes the result back. The
 * statistics time is stored as an int count of minutes, which the reader adds to
 * DateTime.MinValue.
 */
using System;
using RemediationCommon;
using RemediationCommon.Misc;
using ValteTra.Helper;
using System.IO;
using Microsoft.Win32;

namespace RemediationCommon.Helper
{
    public class RegistryHelper
    {
        public static bool IsSBAStandalone()
        {
            var installMode = (string)ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\EFR", "EFRInstallMode");
            // The comparison ignores case; a missing value reads as null, which sorts before any
            // string, so the result is false.
            return string.Compare(installMode, "Standalone", true) == 0;
        }

        public static void UpdateHiddenButtonsUIConfiguration(bool allowUsersToDelete, bool allowUsersToRestore)
        {
            string config = (string)ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\Endpoint Security\Remediation", "DisplayHiddenButtons");
            string newConfig = GetHiddenButtonsUIConfiguration(config, allowUsersToDelete, allowUsersToRestore);

            // A null or lower-case stored value still differs from the normalized result, so it
            // gets rewritten.
            if (newConfig != config)
            {
                ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\Endpoint Security\Remediation", "DisplayHiddenButtons", newConfig);
            }
        }

        public static DateTime? GetLastStatisticsSendTime()
        {
            object minutesSinceMinValue = ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\Endpoint Security\Remediation", "IncidentStatisticsLastUpdate");
            if (minutesSinceMinValue != null)
            {
                // The cast expects the stored value to be a boxed int.
                return (DateTime.MinValue.AddMinutes((int)minutesSinceMinValue));            
            }
            return null;
        }

        public static void SetLastStatisticsTime(DateTime time)
        {
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\Endpoint Security\Remediation", "IncidentStatisticsLastUpdate", (int)time.TotalMinutes());
        }

        public static bool VerboseModeEnabled()
        {
            return VerboseModeHelper.VerboseModeEnabled();
        }

        internal static string GetHiddenButtonsUIConfiguration(string config, bool allowUsersToDelete, bool allowUsersToRestore)
        {
            int indexOfDelete = -1;
            int indexOfRestore = -1;

            // Uppercasing lets a stored "p" count as "P".
            config = (config ?? "").ToUpper();

            indexOfDelete = config.IndexOf('P');

            // The XOR is true only when the wanted state and the present state differ: with delete
            // allowed and config "R", the index is -1, so "P" is appended, giving "RP". Only the
            // first match is removed, so "PP" becomes "P".
            if (allowUsersToDelete ^ indexOfDelete >= 0)
            {
                config = allowUsersToDelete ? config + 'P' : config.Remove(indexOfDelete, 1);
            }

            // Searched after the delete step, because a removal shifts later positions.
            indexOfRestore = config.IndexOf('R');

            if (allowUsersToRestore ^ indexOfRestore >= 0)
            {
                config = allowUsersToRestore ? config + 'R' : config.Remove(indexOfRestore, 1);
            }

            return config;
        }

        public static string GetTPCommonLibraryPath(string libraryName)
        {
            string tpCommonDirectory = EPNetAssemblyResolver.Paths.TPCommonDirectory;
            return Path.Combine(tpCommonDirectory, libraryName);
        }
    }
}
