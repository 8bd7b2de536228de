/*
 * Builds folder paths from the settings policy held by SettingsPolicyProvider.Instance. Each
 * getter reads the live policy on every access, so a newly received policy changes later results.
 */
namespace RemediationCommon
{
    public static class PathProvider
    {
        public static string DataFolder
        {
            get
            {
                return SettingsPolicyProvider.Instance.SettingsPolicies.Settings.DataDirectory;
            }
        }

        public static string QuarantineFolder
        {
            get
            {
                return SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineFolder;
            }
        }

        /// <summary>
        /// A relative name such as "a.bin" becomes QuarantineFolder\a.bin; a rooted path such as
        /// "C:\x\a.bin" is returned unchanged.
        /// </summary>
        public static string QuarantineFullPath(string fileName)
        {
            if (!System.IO.Path.IsPathRooted(fileName))
            {
                return System.IO.Path.Combine(QuarantineFolder, fileName);
            }
            return fileName;
        }

        public static string WorkingFolder
        {
            get
            {
                return System.IO.Path.Combine(DataFolder,Constants.WorkingFolder);
            }
        }

        public static string CorruptedBackupFolder
        {
            get
            {
                return System.IO.Path.Combine(DataFolder, Constants.CorruptedBackupFolder);
            }
        }
    }
}
