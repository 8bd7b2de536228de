/*
 * Singleton that builds the updater's directory layout and settings. The private constructor
 * expands fixed environment-variable paths, reads DC_Uri and selects the SBA product. It then
 * sorts the appSettings into four dictionaries by key prefix. SetProduct derives every per-product
 * directory and file path from DataDirectory, writes WorkingDirectory and BackupDirectory into
 * EnvVariables, and picks the product's predefined version. ChangeDataDirectory re-runs SetProduct
 * after moving the data root, and callers reach the single object through Instance.
 */
using System;
using System.Collections.Generic;
using ValteTra.Helper;
using System.Configuration;
using System.IO;
using ValteTra.Core;

namespace EPNetUpdater.Config
{
    public class ConfigurationManager: ConfigurationManagerBase
    {
        private ConfigurationManager() : base(AssemblyHelper.GetCallingAssemblyPath())
        {
            DataDirectory = ExpandPath(UpdaterDataPath);
            UpdaterDirectory = ExpandPath(UpdaterPath);
            ReplaceUpdaterDirectory = ExpandPath(ReplaceUpdaterPath);
            LogDirectory = ExpandPath(LogDataPath);
            DCUri = _confManager.GetAppSetting("DC_Uri", Constants.DC_Uri);
            // This runs before the loop below, so PredefinedVersions is still empty and
            // PredefinedVersion stays null until SetProduct is called again; it also puts
            // WorkingDirectory and BackupDirectory into EnvVariables first.
            SetProduct(Constants.Product.SBA);

            var baseSettings = _confManager.GetAppSettings();
            foreach (var s in baseSettings)
            {
                // Each key goes to the first test it matches: "%Name%" keys, then the Service:,
                // Blade: and PredefinedVersionForProduct: prefixes; keys matching none of these
                // are ignored.
                if (s.Key.StartsWith("%") && s.Key.EndsWith("%"))
                {
                    // Every percent sign is stripped from the name, so "%Foo%" is stored as "Foo"
                    // with its value's variables expanded; Dictionary.Add throws if that name is
                    // already present, which includes the two names SetProduct added above.
                    EnvVariables.Add(s.Key.Replace("%", ""), Environment.ExpandEnvironmentVariables(_confManager.GetAppSetting<string>(s.Key, null, true)));
                }
                else if (s.Key.StartsWith(Constants.ServiceStr))
                {
                    // Replace removes every occurrence of the prefix, so "Service:TESvc" becomes
                    // the key "TESvc"; a repeated key overwrites through the indexer.
                    var service = s.Key.Replace(Constants.ServiceStr, "");
                    ServiceToProcess[service] = s.Value;
                }
                else if (s.Key.StartsWith(Constants.BladeStr))
                {
                    var blade = s.Key.Replace(Constants.BladeStr, "");
                    // int.Parse throws FormatException on a non-numeric value; because the
                    // constructor runs from the static Instance initializer, reading Instance then
                    // fails with a TypeInitializationException.
                    BladeMask[blade] = int.Parse(s.Value);
                }
                else if (s.Key.StartsWith(Constants.PredefinedVersionStr))
                {
                    var product = s.Key.Replace(Constants.PredefinedVersionStr, "");
                    // The key is the product's enum name, e.g. PredefinedVersionForProduct:ABS
                    // gives ABS, which SetProduct looks up with product.ToString().
                    PredefinedVersions[product] = s.Value;
                }
            }  
        }

        private const string UpdaterDataPath = @"%ProgramData%\CheckPoint\Endpoint Security\TPCommon\Updater\";
        private const string UpdaterTempPath = @"%ProgramData%\CheckPoint\Endpoint Security\";
        private const string LogDataPath = @"%ProgramData%\CheckPoint\Logs\";
        private const string UpdaterPath = @"%ProgramFiles%\CheckPoint\Endpoint Security\TPCommon\Updater\Updater\";
        private const string ReplaceUpdaterPath = @"%ProgramFiles%\CheckPoint\Endpoint Security\TPCommon\Updater\Replace\";
        /// <summary>
        /// Expands the path's variables and gives it the platform's separator.
        /// </summary>
        private static string ExpandPath(string path)
        {
            // On Windows the separator is already a backslash, so only the variable expansion
            // changes the string.
            return Environment.ExpandEnvironmentVariables(path).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The static initializer creates this once per type; since the constructor is private, it
        /// is the only instance.
        /// </summary>
        public static readonly ConfigurationManager Instance = new ConfigurationManager();

        public Dictionary<string, string> EnvVariables = new Dictionary<string, string>();
        public Dictionary<string, string> ServiceToProcess = new Dictionary<string, string>();
        public Dictionary<string, int> BladeMask = new Dictionary<string, int>();
        public Dictionary<string, string> PredefinedVersions = new Dictionary<string, string>();
        private const string TeServiceName = "TESvc";

        /// <summary>
        /// Adds 64 to the TESvc blade mask, e.g. 3 becomes 67; nothing changes when no Blade:TESvc
        /// setting was loaded, and each further call adds 64 again.
        /// </summary>
        public void ChangeBladeMaskForE2Mode()
        {
            if (BladeMask.ContainsKey(TeServiceName))
            {
                BladeMask[TeServiceName] += 64;
            }
        }

        /// <summary>
        /// Re-running SetProduct makes every derived path follow the new root and drops any
        /// override set by ChangeDownloadDirectory.
        /// </summary>
        internal void ChangeDataDirectory(string dataDirectory, Constants.Product product = Constants.Product.SBA)
        {
            DataDirectory = dataDirectory;
            SetProduct(product);
        }

        internal void ChangeDownloadDirectory(string downloadDir)
        {
            // Only this path moves; the next SetProduct or ChangeDataDirectory call recomputes it
            // from DataDirectory.
            DownloadDirectory = downloadDir;
        }

        public void SetProduct(Constants.Product product)
        {
            // SBA maps to an empty root, so its folders sit directly under DataDirectory
            // (…\Download), while ABS gets …\ABS\Download.
            DownloadDirectory = Path.Combine(DataDirectory, GetProductRoot(product), "Download");
            WorkingDirectory = Path.Combine(DataDirectory, GetProductRoot(product), "Working");
            BackupDirectory = Path.Combine(DataDirectory, GetProductRoot(product), "Backup");
            HistoryDirectory = Path.Combine(DataDirectory, GetProductRoot(product), "History");
            // Temp is rooted at the expanded UpdaterTempPath, not at DataDirectory, so
            // ChangeDataDirectory does not move it.
            TempDirectory = Path.Combine(ExpandPath(UpdaterTempPath), GetProductRoot(product), "Temp");

            RelDefinitionFullName = Path.Combine(WorkingDirectory, "relevant.xml");
            ResetDefinitionFullName = Path.Combine(HistoryDirectory, "UpdateDefinition_Reset.xml");
            ResetUpdaterArchiveFullName = Path.Combine(HistoryDirectory, Constants.ResetUpdaterArchiveFileName);
            ResetReplaceUpdaterArchiveFullName = Path.Combine(HistoryDirectory, Constants.ResetReplaceUpdaterArchiveFileName);

            SetEnvironmentDirectory("WorkingDirectory", WorkingDirectory);
            SetEnvironmentDirectory("BackupDirectory", BackupDirectory);
            // Null when no PredefinedVersionForProduct setting names this product.
            PredefinedVersion = PredefinedVersions.ContainsKey(product.ToString()) ? PredefinedVersions[product.ToString()] : null;
        }

        /// <summary>
        /// Adds or overwrites, so repeated SetProduct calls do not throw on the existing key.
        /// </summary>
        private void SetEnvironmentDirectory(string env, string directory)
        {
            if (EnvVariables.ContainsKey(env))
            {
                EnvVariables[env] = directory;
            }
            else
            {
                EnvVariables.Add(env, directory);
            }
        }

        private string GetProductRoot(Constants.Product product)
        {
            return product == Constants.Product.SBA ? ""
                        : product.ToString();
        }

        public string DataDirectory { get; private set; }

        public string BackupDirectory { get; private set; }

        public string TempDirectory { get; private set; }

        public string WorkingDirectory { get; private set; }

        public string DownloadDirectory { get; private set; }

        public string HistoryDirectory { get; private set; }

        public string LogDirectory { get; private set; }

        public string UpdaterDirectory { get; private set; }

        public string ReplaceUpdaterDirectory { get; private set; }

        public string RelDefinitionFullName { get; private set; }

        public string ResetDefinitionFullName { get; private set; }

        public string ResetUpdaterArchiveFullName { get; private set; }

        public string ResetReplaceUpdaterArchiveFullName { get; private set; }

        public string PredefinedVersion { get; private set; } = null;

        /// <summary>
        /// The download server's metadata service (appSetting DC_Uri).
        /// </summary>
        public string DCUri { get; private set; }
    }
}
