/*
 * Reduces a full update definition to a relevant one that holds only the file and registry tasks
 * still needed on this machine, and builds a reset definition that undoes those tasks.
 * CreateRelUpdateDefinition reads the definition and filters every task through ShouldExecute. It
 * gives surviving file tasks working-directory source paths and hash-keyed backup paths, records
 * the current registry data, saves the result to RelDefinitionFullName and parses it back.
 * CreateResDefinition inverts a relevant definition into one regular and one updater archive, and
 * MergeUpdates folds a newer reset into an existing one. GetBackupPath must put the archive hash
 * in each backup path, because GetArchiveRelativePath cuts the path there.
 */
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using ValteTra.Core;
using ValteTra.Helper.Log;
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ut = ValteTra.Helper;

namespace EPNetUpdater.Helper
{
    public class XMLHelper
    {
        /// <summary>
        /// Passed to every log call to tag the message with this class.
        /// </summary>
        private static Type _source = typeof(XMLHelper);

        /// <summary>
        /// The checks run in a fixed order: a missing file blocks Update and Delete, an existing
        /// file blocks Add unless Force is set, and a content match blocks Replace, Update and Add.
        /// For example, a forced Add over an existing file passes the second check, but still
        /// returns false if IsExistBySHA1 reports a match.
        /// </summary>
        public static bool ShouldExecute(FileSystemTask taskXML)
        {
            //check if updating file, that file is existing
            if (!taskXML.Exists())
            {
                if (taskXML.TaskAction == TaskActionXml.Update || taskXML.TaskAction == TaskActionXml.Delete)
                {
                    CallbackLogManager.Instance.WarnFormat(_source, "ShouldExecute - {0} doesn't exist on the machine", taskXML.DestPath);
                    return false;
                }
            }
            else
            {
                if (taskXML.TaskAction == TaskActionXml.Add && !taskXML.Force)
                {
                    CallbackLogManager.Instance.WarnFormat(_source, "ShouldExecute - {0} already exist on the machine", taskXML.DestPath);
                    return false;
                }
            }
            // The hash check follows the existence checks, so Force never makes a matching file
            // run again. Delete is not blocked here, and Replace on a missing file always passes.
            if (taskXML.IsExistBySHA1())
            {
                if (taskXML.TaskAction == TaskActionXml.Replace || taskXML.TaskAction == TaskActionXml.Update || taskXML.TaskAction == TaskActionXml.Add)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "ShouldExecute - {0} SHA1 {1} already exist on the machine", taskXML.DestPath, taskXML.SHA1);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works like the file overload, but a match means the value's text equals Data under
        /// ordinal string equality. For example, an Update whose Data is "1" against an existing
        /// "1" is skipped, while a Delete of that value still runs.
        /// </summary>
        public static bool ShouldExecute(RegistryTaskXml taskXML)
        {
            // A null result is treated as "value missing". Data of other types is compared as its text.
            var value = ut.RegistryHelper.GetValueByPath(ut.RegistryHelper.OpenKey_Software_x86(), taskXML.Key, taskXML.Value)?.ToString();

            //check if registry has string data
            if (value == null)
            {
                if (taskXML.TaskAction == TaskActionXml.Update || taskXML.TaskAction == TaskActionXml.Delete)
                {
                    CallbackLogManager.Instance.WarnFormat(_source, "ShouldExecute - {0} key with value {1} doesn't exist on the machine", taskXML.Key, taskXML.Value);
                    return false;
                }
            }
            else
            {
                if (taskXML.TaskAction == TaskActionXml.Add && !taskXML.Force)
                {
                    CallbackLogManager.Instance.WarnFormat(_source, "ShouldExecute - {0} key with value {1} already exist on the machine", taskXML.Key, taskXML.Value);
                    return false;
                }
            }
            // If the value is missing and Data is also null, both sides are null and count as
            // equal, so such an Add returns false here. An Add without Force on an existing value
            // has already returned at the check above, so the Add case here only matters when
            // Force is set.
            if (value == taskXML.Data)
            {
                if (taskXML.TaskAction == TaskActionXml.Update || taskXML.TaskAction == TaskActionXml.Add)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "ShouldExecute - {0} value data: {1} already exist on the machine", taskXML.Value, taskXML.Data);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The placeholder is left unexpanded. For example, archive hash "ab12" and SrcPath
        /// "bin\a.dll" give "%WorkingDirectory%\ab12\bin\a.dll". Delete and any other action have
        /// no source and get null.
        /// </summary>
        public static string GetSourcePath(FileSystemTask taskXML, string archiveHash)
        {
            switch (taskXML.TaskAction)
            {
                case TaskActionXml.Add:
                case TaskActionXml.Update:
                case TaskActionXml.Replace:
                    return Path.Combine("%WorkingDirectory%", archiveHash, taskXML.SrcPath);
                case TaskActionXml.Delete:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Update and Replace always get a backup path. Add and Delete get one only when the file
        /// exists, and a null here later tells the reset logic there was nothing to restore. The
        /// backup is keyed by archive hash, a hash of the destination's folder and the file name, so
        /// two tasks in one archive with the same file name in different folders keep apart.
        /// </summary>
        public static string GetBackupPath(FileSystemTask taskXML, string archiveHash)
        {
            switch (taskXML.TaskAction)
            {
                case TaskActionXml.Update:
                case TaskActionXml.Replace:
                    // For example, DestPath "C:\App\bin\a.dll" and hash "ab12" give
                    // "%BackupDirectory%\ab12\" + the SHA1 of "C:\App\bin" + "\a.dll". The archive
                    // hash must stay in this path, because GetArchiveRelativePath later cuts the
                    // path at it.
                    return Path.Combine("%BackupDirectory%", archiveHash, ut.HashHelper.ComputeSHA1(Path.GetDirectoryName(taskXML.DestPath), Encoding.UTF8), Path.GetFileName(taskXML.DestPath));
                case TaskActionXml.Add:
                case TaskActionXml.Delete:
                    if (taskXML.Exists())
                    {
                        // Exists is read while the relevant definition is built, before any task
                        // has run, so the decision reflects the file as it was before the update.
                        goto case TaskActionXml.Update;
                    }
                    return null;
            }
            return null;
        }

        internal static string CreateRelUpdateXMLFile(string xml)
        {
            CallbackLogManager.Instance.Debug(_source, "Creating relevant update XML");

            // Only Archives and Registries are carried into the rebuilt definition.
            var update = ut.XMLHelper.XMLDeserializeObject<UpdateXml>(xml);

            var newUpdate = new UpdateXml();
            newUpdate.Archives = CreateRelArchives(update.Archives);
            newUpdate.Registries = CreateRelRegistries(update.Registries);

            return newUpdate.ToString();
        }

        /// <summary>
        /// Archives left with no tasks after filtering are dropped. The first non-empty updater
        /// archive throws away everything collected so far and ends the loop. For example, [regular
        /// A, updater U, regular B] gives just [U]. An updater archive whose tasks were all
        /// filtered out is skipped, and the loop goes on.
        /// </summary>
        internal static List<ArchiveXml> CreateRelArchives(List<ArchiveXml> archives)
        {
            var newArchives = new List<ArchiveXml>();

            foreach (var archive in archives)
            {
                var newArchive = CreateRelArchive(archive);

                if (newArchive.Tasks.Count() == 0)
                {
                    continue;
                }

                if (newArchive.UpdaterArchive)
                {
                    newArchives.Clear();
                    newArchives.Add(newArchive);
                    return newArchives;
                }

                newArchives.Add(newArchive);
            }

            return newArchives;
        }

        /// <summary>
        /// The original task is tested, and its fields are copied into the instance from
        /// CreateInstance only when it passes. Fields outside this list keep whatever
        /// CreateInstance gave them.
        /// </summary>
        internal static ArchiveXml CreateRelArchive(ArchiveXml archive)
        {
            var newArchive = new ArchiveXml();

            newArchive.SHA1 = archive.SHA1;
            newArchive.Name = archive.Name;
            newArchive.UpdaterArchive = archive.UpdaterArchive;

            foreach (var task in archive.Tasks)
            {
                var newTask = task.CreateInstance();
                if (XMLHelper.ShouldExecute(task))
                {
                    newTask.SHA1 = task.SHA1;
                    newTask.Services = task.Services;
                    newTask.ProcessDependencies = task.ProcessDependencies;
                    newTask.TaskAction = task.TaskAction;
                    newTask.DestPath = task.DestPath;
                    newTask.IsInjected = task.IsInjected;
                    newTask.Force = task.Force;
                    // Source and backup paths are keyed by this archive's SHA1, which is copied
                    // unchanged from the input archive.
                    newTask.SrcPath = GetSourcePath(task, newArchive.SHA1);
                    newTask.BackupPath = GetBackupPath(task, newArchive.SHA1);

                    newArchive.Tasks.Add(newTask);
                }
            }
            return newArchive;
        }

        /// <summary>
        /// Returns the same registry task objects it receives, not copies. It sets their BackupData
        /// from a second read of the same registry view that ShouldExecute used, before anything
        /// runs. BackupData is null when the value is missing, and CreateResRegistries relies on
        /// that.
        /// </summary>
        internal static List<RegistryTaskXml> CreateRelRegistries(List<RegistryTaskXml> registries)
        {
            List<RegistryTaskXml> newRegistries = new List<RegistryTaskXml>();
            foreach (var registry in registries)
            {
                if (XMLHelper.ShouldExecute(registry))
                {
                    //save existing value
                    registry.BackupData = ut.RegistryHelper.GetValueByPath(ut.RegistryHelper.OpenKey_Software_x86(), registry.Key, registry.Value)?.ToString();

                    newRegistries.Add(registry);
                }
            }
            return newRegistries;
        }

        internal static UpdateXml CreateRelUpdateDefinition(string updateDefPath)
        {
            CallbackLogManager.Instance.Debug(_source, "Getting relevant XML file");

            // The relevant definition is written as UTF-8. The returned object is parsed from that
            // same text, so it matches what was saved.
            var relUpdateStr = CreateRelUpdateXMLFile(File.ReadAllText(updateDefPath));
            File.WriteAllText(ConfigurationManager.Instance.RelDefinitionFullName, relUpdateStr, Encoding.UTF8);
            return ut.XMLHelper.XMLDeserializeObject<UpdateXml>(relUpdateStr);
        }

        internal static UpdateXml GetRelUpdateDefinition()
        {
            CallbackLogManager.Instance.Debug(_source, "Getting relevant XML from working directory");
            // The search is for "relevant.xml" in WorkingDirectory, but the read uses
            // RelDefinitionFullName, so the two must name the same file. Returns null when the
            // file is absent.
            if (Directory.GetFiles(ConfigurationManager.Instance.WorkingDirectory, "relevant.xml").Count() == 0)
            {
                return null;
            }

            string relUpdateStr = File.ReadAllText(ConfigurationManager.Instance.RelDefinitionFullName);

            return ut.XMLHelper.XMLDeserializeObject<UpdateXml>(relUpdateStr);
        }

        internal static string CreateResXMLFile(string xml)
        {
            // Expects the text of a relevant definition, whose tasks already carry the backup
            // paths and BackupData that the inversion needs.
            var update = ut.XMLHelper.XMLDeserializeObject<UpdateXml>(xml);

            var resetUpdate = new UpdateXml();

            resetUpdate.Archives = CreateResArchives(update.Archives);

            resetUpdate.Registries = CreateResRegistries(update.Registries);

            return resetUpdate.ToString();
        }

        /// <summary>
        /// Always returns two archives, regular first and updater second, even when either has no
        /// tasks. Tasks from all regular input archives are pooled into the single regular archive.
        /// </summary>
        internal static List<ArchiveXml> CreateResArchives(List<ArchiveXml> archives)
        {
            List<ArchiveXml> newArchives = new List<ArchiveXml>();

            var regularArchive = new ArchiveXml();
            regularArchive.Name = "resetUpdater.zip";
            regularArchive.SHA1 = string.Empty;

            var updaterArchive = new ArchiveXml();
            updaterArchive.Name = "resetReplaceUpdater.zip";
            updaterArchive.SHA1 = string.Empty;
            updaterArchive.UpdaterArchive = true;

            foreach (var archive in archives)
            {
                if (archive.UpdaterArchive)
                {
                    foreach (var task in archive.Tasks)
                    {
                        var resTask = task.Clone();
                        resTask.SrcPath = GetArchiveRelativePath(task.SrcPath, archive.SHA1);
                        resTask.BackupPath = null;
                        resTask.SHA1 = null;

                        updaterArchive.Tasks.Add(resTask);
                    }
                    continue;
                }
               
                foreach (var task in archive.Tasks)
                {
                    // since we need to copy backups of to replace and delete tasks let's clone backups to source
                    var resTask = task.Clone();

                    // Each regular task is inverted. Replace or Add without a backup becomes a
                    // Delete. With a backup, it restores the backed-up file. Delete becomes an Add
                    // of its backup, and Update restores its backup. For example, a Delete whose
                    // backup is "%BackupDirectory%\ab12\<hash>\a.dll" becomes an Add from
                    // "ab12\<hash>\a.dll" to the same DestPath.
                    switch (resTask.TaskAction)
                    {
                        case TaskActionXml.Replace:
                        case TaskActionXml.Add:
                            if (String.IsNullOrEmpty(resTask.BackupPath))
                            {
                                resTask.TaskAction = TaskActionXml.Delete;
                                resTask.SrcPath = null;
                            }
                            else
                            {
                                resTask.SrcPath = GetArchiveRelativePath(task.BackupPath, archive.SHA1);
                            }
                            break;
                        case TaskActionXml.Delete:
                            resTask.TaskAction = TaskActionXml.Add;
                            resTask.SrcPath = GetArchiveRelativePath(task.BackupPath, archive.SHA1);
                            break;
                        case TaskActionXml.Update:
                            resTask.SrcPath = GetArchiveRelativePath(task.BackupPath, archive.SHA1);
                            break;
                    }

                    // Reset tasks carry no backup location and no expected hash.
                    resTask.BackupPath = null;
                    resTask.SHA1 = null;

                    regularArchive.Tasks.Add(resTask);
                }
            }

            newArchives.Add(regularArchive);
            newArchives.Add(updaterArchive);

            return newArchives;
        }

        /// <summary>
        /// Returns the tail of the path from the first occurrence of sha. The length argument
        /// equals the rest of the string, so this is Substring(start). For example,
        /// "%BackupDirectory%\ab12\f00\a.dll" with "ab12" gives "ab12\f00\a.dll". A path that lacks
        /// sha makes IndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetArchiveRelativePath(string path, string sha)
        {
            return path.Substring(path.IndexOf(sha), path.Length - path.IndexOf(sha));
        }

        /// <summary>
        /// Builds the undo tasks for registry entries from the BackupData captured in
        /// CreateRelRegistries. An add with no earlier data becomes a delete, a delete is re-added
        /// with its old data, and an update restores the old data.
        /// </summary>
        internal static List<RegistryTaskXml> CreateResRegistries(List<RegistryTaskXml> registries)
        {
            List<RegistryTaskXml> newRegistries = new List<RegistryTaskXml>();
            foreach (var registry in registries)
            {
                var newRegistryTask = new RegistryTaskXml();
                newRegistryTask.TaskAction = registry.TaskAction;

                // An Add that overwrote existing data, which is possible only with Force, stays an
                // Add with the old data. Any other action keeps its action and leaves Data unset.
                switch (registry.TaskAction)
                {
                    case TaskActionXml.Add:
                        if (String.IsNullOrEmpty(registry.BackupData))
                        {
                            newRegistryTask.TaskAction = TaskActionXml.Delete;
                            newRegistryTask.Data = null;
                        }
                        else
                        {
                            newRegistryTask.Data = registry.BackupData;
                        }
                        break;
                    case TaskActionXml.Delete:
                        newRegistryTask.TaskAction = TaskActionXml.Add;
                        newRegistryTask.Data = registry.BackupData;
                        break;
                    case TaskActionXml.Update:
                        newRegistryTask.Data = registry.BackupData;
                        break;
                }

                // Key and Value are copied unchanged, so the undo targets the same registry entry.
                newRegistryTask.BackupData = null;
                newRegistryTask.Services = registry.Services;
                newRegistryTask.Key = registry.Key;
                newRegistryTask.Value = registry.Value;
                newRegistryTask.Type = registry.Type;
                newRegistryTask.Force = registry.Force;

                newRegistries.Add(newRegistryTask);
            }
            return newRegistries;
        }

        internal static UpdateXml CreateResDefinition(string relevantUpdateDefPath)
        {
            CallbackLogManager.Instance.Debug(_source, "Getting reset XML file");
            // Unlike the relevant definition, the reset definition is only built and parsed here,
            // not written.
            var resetUpdateStr = CreateResXMLFile(File.ReadAllText(relevantUpdateDefPath));
            return ut.XMLHelper.XMLDeserializeObject<UpdateXml>(resetUpdateStr);
        }

        internal static UpdateXml GetResDefinition()
        {
            CallbackLogManager.Instance.Debug(_source, "Getting reset XML from history directory");
            // Searches HistoryDirectory for "UpdateDefinition_Reset.xml" but reads
            // ResetDefinitionFullName, so the two must name the same file. Returns null when the
            // file is absent.
            if (Directory.GetFiles(ConfigurationManager.Instance.HistoryDirectory, "UpdateDefinition_Reset.xml").Count() == 0)
            {
                return null;
            }

            string relUpdateStr = File.ReadAllText(ConfigurationManager.Instance.ResetDefinitionFullName);

            return ut.XMLHelper.XMLDeserializeObject<UpdateXml>(relUpdateStr);
        }

        /// <summary>
        /// Starts from a clone of resetUpdate and appends only the newUpdate tasks whose DestPath,
        /// or registry key and value, is not already present. The existing reset entry therefore
        /// wins, and the earliest restore point for each target is kept. If newUpdate has an
        /// updater or regular archive, resetUpdate must have one too, or an exception is thrown.
        /// </summary>
        internal static UpdateXml MergeUpdates(UpdateXml resetUpdate, UpdateXml newUpdate)
        {
            CallbackLogManager.Instance.Debug(_source, "Merge updates (current reset definition + current relevant update definition)");

            UpdateXml mergedUpdate = resetUpdate.Clone();

            ArchiveXml updaterArchive = mergedUpdate.GetUpdaterArchive();
            ArchiveXml newUpdaterArchive = newUpdate.GetUpdaterArchive();

            if (newUpdaterArchive != null)
            {
                if (updaterArchive != null)
                {
                    // Select is deferred, so each Contains re-reads updaterArchive.Tasks,
                    // including tasks added earlier in this loop. A second task for the same
                    // DestPath within newUpdate is skipped as well.
                    IEnumerable<string> totalTasksPaths = updaterArchive.Tasks.Select(f => f.DestPath);

                    foreach (FileSystemTask task in newUpdaterArchive.Tasks)
                    {
                        if (totalTasksPaths.Contains(task.DestPath))
                        {
                            CallbackLogManager.Instance.DebugFormat(_source, "MergeUpdates - task is skipped from reset definition cause it has already been replaced once - DestPath={0}", task.DestPath);
                            continue;
                        }

                        updaterArchive.Tasks.Add(task);
                    }
                }
                else
                {
                    throw new Exception("Unable to merge updates cause reset update does not have UpdaterArchive archive");
                }
            }


            // Only the first regular archive of the reset definition receives tasks. The tasks of
            // every regular archive in newUpdate are flattened into it.
            ArchiveXml regularArchive = mergedUpdate.GetRegularArchives().FirstOrDefault();
            IEnumerable<ArchiveXml> newRegularArchives = newUpdate.GetRegularArchives();

            if (newRegularArchives != null)
            {
                if (regularArchive != null)
                {
                    IEnumerable<string> totalTasksPaths = regularArchive.Tasks.Select(f => f.DestPath);

                    foreach (FileSystemTask task in newRegularArchives.SelectMany(arch => arch.Tasks))
                    {
                        if (totalTasksPaths.Contains(task.DestPath))
                        {
                            CallbackLogManager.Instance.DebugFormat(_source, "MergeUpdates - task is skipped from reset definition cause it has already been replaced once - DestPath={0}", task.DestPath);
                            continue;
                        }

                        regularArchive.Tasks.Add(task);
                    }
                }
                else
                {
                    throw new Exception("Unable to merge update cause reset update does not have regular archive");
                }
            }

            // Key and Value are joined with the path separator into one lookup string, for example
            // "App\Settings" and "Mode" give "App\Settings\Mode".
            IEnumerable<string> totalRegistryKeys = resetUpdate.Registries.Select(regtask => Path.Combine(regtask.Key, regtask.Value));

            foreach (var newRegtask in newUpdate.Registries)
            {
                string fullKey = Path.Combine(newRegtask.Key, newRegtask.Value);

                if (totalRegistryKeys.Contains(fullKey))
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "MergeUpdates - registrytask is skipped reset definition cause registry has already been replaced once - RegPath={0}", fullKey);
                    continue;
                }

                mergedUpdate.Registries.Add(newRegtask);
            }
            return mergedUpdate;
        }

        /// <summary>
        /// True when any task in any archive lists at least one process dependency. Registry tasks
        /// are not considered, and a definition with no archives gives false.
        /// </summary>
        public static bool HaveProcessDependencies(UpdateXml update)
        {
            return update.Archives.Any(archive => archive.Tasks.Any(task => task.ProcessDependencies.Count() > 0));
        }

        /// <summary>
        /// For each requested service, this collects tasks that name it with a Reload action,
        /// comparing names in lowercase. It builds one entry per service that has matches, holding
        /// distinct file names only. For example, "Svc" with reload tasks for "C:\a\x.dll" and
        /// "C:\b\x.dll" gives service "Svc" with the single file "x.dll". Services with no matching
        /// task are left out, and the caller's spelling of the name is kept.
        /// </summary>
        internal static MessageXML CreateMsg(UpdateXml updateXml, IEnumerable<string> servicesToReload)
        {
            MessageXML msg = new MessageXML();
            List<ReloadServiceXML> reloadServices = new List<ReloadServiceXML>();

            IEnumerable<FileSystemTask> tasks = updateXml.Archives.SelectMany(archive => archive.Tasks);

            foreach (string serviceToReload in servicesToReload)
            {
                IEnumerable<FileSystemTask> tasksToReload = tasks.Where(file => file.Services
                                                                                      .Any(src => src.Name.ToLower() ==
                                                                                                  serviceToReload.ToLower() &&
                                                                                                  src.ServiceAction ==
                                                                                                  ServiceActionXml
                                                                                                      .Reload));

                if (tasksToReload.Count() > 0)
                {
                    ReloadServiceXML newReloadService = new ReloadServiceXML();

                    foreach (var task in tasksToReload)
                    {
                        string fileName = Path.GetFileName(task.DestPath);

                        if (!newReloadService.Files.Exists(file => file.Name == fileName))
                        {
                            ReloadFileXML newReloadFile = new ReloadFileXML();
                            newReloadFile.Name = fileName;

                            newReloadService.Files.Add(newReloadFile);
                        }
                    }

                    newReloadService.Name = serviceToReload;

                    reloadServices.Add(newReloadService);
                }
            }

            msg.ReloadServices = reloadServices;

            return msg;
        }

        internal static bool IsEmpty(UpdateXml update)
        {
            // Relevant definitions keep only non-empty archives, so true there means nothing is
            // left to do. A reset definition from CreateResArchives always holds two archives and
            // is never empty.
            return update.Registries.Count() == 0 && update.Archives.Count() == 0;
        }

        internal static bool IsReplaceUpdaterNeeded(UpdateXml relUpdateDefinition)
        {
            // CreateRelArchives returns an updater archive alone, so in a relevant definition this
            // means the updater archive is the only one left.
            return relUpdateDefinition.Archives.Count(archive => archive.UpdaterArchive) == 1;
        }
    }
}
