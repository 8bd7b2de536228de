/*
 * Maps NT device names such as "\Device\HarddiskVolume1" to drive letters such as "C:", so that
 * kernel-style paths can be rewritten with a drive letter. The static constructor fills a
 * case-insensitive dictionary, keyed by device name, once from the current drives.
 * ReplaceVolumeWithLtrDriver searches that dictionary for a device name inside the path. On a miss
 * it rescans the drives once, and if that also misses, it caches the path's directory with no
 * letter. Every call reports some letter, with "C:" whenever none is known.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteTra.NativeCode;
using System;

namespace ValteTra.Helper
{
    public struct DriverDetails
    {
        public string Volume { get; set; }
        public string Ltr { get; set; }
    }
    public static class DriverInfoHelper
    {
        /// <summary>
        /// Keys are device names compared ignoring case, and each value repeats its key in Volume.
        /// Entries with an empty Ltr are cached misses.
        /// </summary>
        static Dictionary<string, DriverDetails> driver_details;
        static DriverInfoHelper()
        {
            driver_details = new Dictionary<string, DriverDetails>(StringComparer.OrdinalIgnoreCase);
            Init();
        }

        private static void Init()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // GetPathRoot("C:\\") gives "C:\\", and removing the backslash leaves "C:". That
                // is the bare device form QueryDosDevice accepts.
                string ltr = Path.GetPathRoot(drive.Name).Replace("\\", "");
                string volume = GetRealPath(ltr);
                // The ContainsKey check keeps Add from throwing when Init runs again and meets
                // drives that are already recorded.
                if (!string.IsNullOrEmpty(volume) && !string.IsNullOrEmpty(ltr) && !driver_details.ContainsKey(volume))
                {
                    DriverDetails details = new DriverDetails() { Volume = volume, Ltr = ltr };
                    driver_details.Add(volume, details);
                }
            }
        }


        private static string GetRealPath(string driverLtr)
        {
            StringBuilder stringBuilder = new StringBuilder(250);
            // A return of 0 means the query failed. The drive is then skipped by Init's
            // empty-value check.
            uint result = Kernel32.QueryDosDevice(driverLtr, stringBuilder, 250);
            if (result == 0)
            {
                return null;
            }
            return stringBuilder.ToString();
        }

        public static List<DriverDetails> drivers()
        {
             return driver_details.Values.ToList();
        }

        /// <summary>
        /// convert driver volume path to ltr driver path.
        /// example: out string ltrDriver
        /// input: "\device\harddiskvolume1\windows\temp"
        /// output: "C:\windows\temp"
        /// 
        /// if cannot parse driver out ltrDriver as "C:"
        /// </summary>
        /// <param name="path">the path to convert</param>
        /// <param name="ltrDriver">the ltr driver</param>
        /// <returns>after conversion path</returns>        
        public static string ReplaceVolumeWithLtrDriver(string path, out string ltrDriver)
        {
            if (UNCHelper.IsNtPathToEscape(path))
            {
                ltrDriver = "C:";
                return UNCHelper.NormalizeNtPath(path);
            }

            DriverDetails details;
            // A miss triggers a rescan, which picks up drives mounted after the static constructor
            // ran.
            if (!TryGetValueByPath(path, out details))
            {
                Init();
                if (!TryGetValueByPath(path, out details))
                {
                    // Storing the directory with an empty letter lets later paths under it match
                    // on the first lookup and skip the rescan. Such paths come back unchanged,
                    // with "C:" reported.
                    string driver = PathHelper.GetDirectoryName(path);
                    details = new DriverDetails() { Volume = driver, Ltr = string.Empty };                    
                    driver_details.Add(driver, details); // for performance
                }
            }

            // extract the value from item
            
            ltrDriver = details.Ltr;
            // For example, volume "\Device\HarddiskVolume1" with path
            // "\Device\HarddiskVolume1\Windows\Temp" becomes "C:\Windows\Temp".
            if (!string.IsNullOrEmpty(ltrDriver))
            {
                // this is replace now only the first and expected only one
                string converted = StringHelper.ReplaceCaseInsensitive(path, details.Volume, details.Ltr);
                // If the file "\device\harddiskvolume1\File.txt", after convert to "C:\File.txt", not "C:" only. it's really a file and not a folder
                if (converted.EndsWith(":"))
                {
                    // A path equal to the volume itself becomes "C:" and then "C:\".
                    converted = converted + System.IO.Path.DirectorySeparatorChar;
                }
                path =  converted;
            }
            else
            {
                ltrDriver = "C:";
            }

            return path;
        }

        private static bool TryGetValueByPath(string path, out DriverDetails details)
        {
            foreach (var item in driver_details)
            {
                // Adding a trailing backslash to both sides keeps "\Device\HarddiskVolume1" from
                // matching "\Device\HarddiskVolume10\x". The key may match anywhere in the path,
                // and the first entry in dictionary order wins.
                if ((path + "\\").IndexOf(item.Key.TrimEnd('\\') + "\\", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    details = item.Value;
                    return true;
                }
            }
            details = new DriverDetails() { Volume = null, Ltr = null };
            return false;
        }
       
    }
}
