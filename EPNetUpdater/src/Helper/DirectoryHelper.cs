/*
 * Creates and removes the updater's folders, whose paths all come from ConfigurationManager.
 * CreateFolders makes the working, download, history, backup and temp directories, leaving
 * existing ones as they are. CleanFolders deletes working, download and backup, and removes
 * history only while the registry holds no update definition version; temp is not touched by it.
 */
using System;
using EPNetUpdater.Config;
using EPNetUpdater.Helper;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ValteTra.Helper.Service;

namespace EPNetUpdater.Helper
{
    public class DirectoryHelper
    {
        private static Type _source = typeof(DirectoryHelper);
        public static void CreateFolders()
        {
            CallbackLogManager.Instance.Debug(_source, $"Creating folders");
            System.IO.Directory.CreateDirectory(ConfigurationManager.Instance.WorkingDirectory);
            System.IO.Directory.CreateDirectory(ConfigurationManager.Instance.DownloadDirectory);
            System.IO.Directory.CreateDirectory(ConfigurationManager.Instance.HistoryDirectory);
            System.IO.Directory.CreateDirectory(ConfigurationManager.Instance.BackupDirectory);
            System.IO.Directory.CreateDirectory(ConfigurationManager.Instance.TempDirectory);
        }

        public static void CleanFolders()
        {
            CallbackLogManager.Instance.Debug(_source, $"Deleting Updater folders");

            // Two attempts in total; any exception restarts the whole sequence from the working
            // directory, and a second failure is swallowed so the method returns without error.
            for (int i = 0; i < 2; i++) // dummy retry if we failed to delete folders. Use just if there's some software locked some files/folders
            {
                try
                {
                    ValteTra.Helper.DirectoryHelper.ForceDeleteDirectory(ConfigurationManager.Instance.WorkingDirectory, true);
                    ValteTra.Helper.DirectoryHelper.ForceDeleteDirectory(ConfigurationManager.Instance.DownloadDirectory, true);
                    ValteTra.Helper.DirectoryHelper.ForceDeleteDirectory(ConfigurationManager.Instance.BackupDirectory, true);
                    // "0" and an empty or null version both count as no version, so history is
                    // kept once a real version is recorded.
                    if (RegistryHelper.GetUpdateDefinitionVersion() == "0" || string.IsNullOrEmpty(RegistryHelper.GetUpdateDefinitionVersion()))
                    {
                        ValteTra.Helper.DirectoryHelper.ForceDeleteDirectory(ConfigurationManager.Instance.HistoryDirectory, true);
                    }

                    break;
                }
                catch (Exception)
                {
                    continue;
                }
            }

        }

    }
}
