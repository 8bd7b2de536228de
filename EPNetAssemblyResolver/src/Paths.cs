/*
 * Resolves the install directories of three components from the 32-bit view of the machine-wide
 * software registry and builds library folder paths under one of them. On first use, each
 * directory property reads the "InstallDir" value under its own relative key through
 * RegistryHelper and caches the string in a static field. The four library path properties append
 * a fixed folder name to TPCommonDirectory, so reading any of them triggers that registry lookup.
 */
using System.IO;

namespace EPNetAssemblyResolver
{
    public static class Paths
    {
        private static readonly string TPCommonInstallDirRegistryPath = "CheckPoint\\Endpoint Security\\TPCommon";
        private static readonly string ReputationInstallDirRegistryPath = "CheckPoint\\Endpoint Security\\Reputation";
        private static readonly string RemediationInstallDirRegistryPath = "CheckPoint\\Endpoint Security\\Remediation";
        private static readonly string InstallDir = "InstallDir";

        /// <summary>
        /// Null means not yet read. A missing key or value also leaves null, so the registry is
        /// queried again on every later read.
        /// </summary>
        private static string TPCommonDir = null;
        private static string ReputationDir = null;
        private static string RemediationDir = null;

        /// <summary>
        /// Gets full path to json library
        /// </summary>
        public static string JsonNetLibraryPath
        {
            get
            {
                // Path.Combine throws ArgumentNullException when TPCommonDirectory is null, which
                // happens when the registry holds no install directory.
                return Path.Combine(TPCommonDirectory, JsonLibDirectoryName);
            }
        }

        /// <summary>
        /// Gets full path to SQLite library
        /// </summary>
        public static string SQLiteLibraryPath
        {
            get
            {
                return Path.Combine(TPCommonDirectory, SQLiteLibDirectoryName);
            }
        }


        /// <summary>
        /// Gets full path to Log4net library
        /// </summary>
        public static string Log4NetLibraryPath
        {
            get
            {
                return Path.Combine(TPCommonDirectory, Log4NetLibDirectoryName);
            }
        }

        /// <summary>
        /// Gets full path to SharpZipLib library
        /// </summary>
        public static string SharpZipLibLibraryPath
        {
            get
            {
                return Path.Combine(TPCommonDirectory, SharpZipLibDirectoryName);
            }
        }


        /// <summary>
        /// These folder names are relative to TPCommonDirectory. Static initializers run before any
        /// property above is read, so declaring them later is harmless.
        /// </summary>
        private static readonly string JsonLibDirectoryName = "Json_Net";
        private static readonly string SQLiteLibDirectoryName = "SQLite";
        private static readonly string Log4NetLibDirectoryName = "log4net";
        private static readonly string SharpZipLibDirectoryName = "SharpZipLib";

        /// <summary>
        /// Gets full path to tpcommon
        /// </summary>
        public static string TPCommonDirectory
        {
            get
            {
                if (TPCommonDir == null)
                {
                    // The registry value is cast directly to string, so a value stored as another
                    // type, such as a number, makes the cast throw InvalidCastException.
                    TPCommonDir = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), TPCommonInstallDirRegistryPath, InstallDir);
                }

                return TPCommonDir;
            }
        }

        /// <summary>
        /// Gets full path to reputation install directory
        /// </summary>
        public static string ReputationDirectory
        {
            get
            {
                if (ReputationDir == null)
                {
                    ReputationDir = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), ReputationInstallDirRegistryPath, InstallDir);
                }

                return ReputationDir;
            }
        }

        /// <summary>
        /// Gets full path to remediation install directory
        /// </summary>
        public static string RemediationDirectory
        {
            get
            {
                if (RemediationDir == null)
                {
                    RemediationDir = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), RemediationInstallDirRegistryPath, InstallDir);
                }

                return RemediationDir;
            }
        }
    }
}
