/*
 * Carries out remediation actions on one suspect file, given either as a path or as in-memory
 * content. The constructor enables backup, restore and other privileges on the current thread's
 * token. With LockFile, it also validates the path and registers the file's unique id in a static
 * set, so a second such instance for the same file blocks until the first is disposed; Dispose
 * undoes both steps. On this state the class checks hashes for false positives, backs the file up
 * into a password-protected archive in the quarantine folder, deletes it with a reboot fallback,
 * restores archives to disk and terminates processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using EPNetAssemblyResolver;
using ValteTra.Entities;
using ValteTra.Helper;
using ValteTra.Helper.FileSecurity;
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationServiceContractLib;

namespace QuarantineOperationsLib
{
    /// <summary>
    /// Only LockFile is tested. RecalcHashes has the same value, so either one turns on validation
    /// and registration.
    /// </summary>
    public enum QuarantineOperationsFlags
    {
        None = 0,
        LockFile = 1,
        // A file on disk: it is locked, and its hashes are computed from it.
        RecalcHashes = LockFile,
    }

    public sealed class QuarantineOperations : IDisposable
    {
        private static readonly Type _source = typeof(QuarantineOperations);
        /// <summary>
        /// File ids held by live instances, shared by every instance. Registration changes it only
        /// under _lock, which keeps Monitor waiting and waking consistent.
        /// </summary>
        private static readonly ConcurrentHashSet<int> filesUnderProcessing = new ConcurrentHashSet<int>();
        private static readonly object _lock = new object();

        private readonly string _filePath;
        private readonly byte[] _fileContent;
        private int _fileId;
        /// <summary>
        /// True only after Validate obtained an id. UnRegisterFile checks it, so an instance that
        /// never got an id removes nothing.
        /// </summary>
        private bool _fileIdValid;
        /// <summary>
        /// Set once CheckFalsePositives has queried the helper. Later calls return at once, even
        /// when the first call threw.
        /// </summary>
        private bool _checkFalsePositives;
        /// <summary>
        /// Filled in when Md5 or Sha1 is empty. It is passed by reference to the termination check,
        /// so updates made there land in this instance.
        /// </summary>
        private HashDetails _hashDetails;
        /// <summary>
        /// True when content bytes were given. Hashing and backup metadata then use the bytes
        /// instead of the path.
        /// </summary>
        private bool _isFileStream;

        internal QuarantineOperationsFlags Flags { get; private set; }
        private AdjustPrivilegeHelper _privilegeHelper;

        /// <summary>
        /// Runs before the type is first used, so any later call can resolve assemblies from the
        /// reputation directory.
        /// </summary>
        static QuarantineOperations()
        {
            AssemblyResolver.AddDirectory(Paths.ReputationDirectory);
        }

        internal QuarantineOperations()
            : this(null, null, default(HashDetails), QuarantineOperationsFlags.None)
        {
        }

        public QuarantineOperations(string filePath)
            : this(filePath, null, default(HashDetails), QuarantineOperationsFlags.LockFile)
        {
        }

        public QuarantineOperations(string filePath, HashDetails hashDetails)
            : this(filePath, null, hashDetails, QuarantineOperationsFlags.LockFile)
        {
        }

        /// <summary>
        /// Privileges are enabled before validation. If any step throws, Dispose restores them
        /// before the rethrow, because the caller never receives an instance it could dispose.
        /// </summary>
        public QuarantineOperations(string filePath, byte[] fileContent, HashDetails hashDetails,
            QuarantineOperationsFlags flags)
        {
            Flags = flags;
            _filePath = filePath;
            _fileContent = fileContent;
            _isFileStream = _fileContent != null;
            _hashDetails = hashDetails;
            _fileIdValid = false;

            try
            {
                ApplyThreadPrivileges();

                if (Flags.HasFlag(QuarantineOperationsFlags.LockFile))
                {
                    Validate();

                    RegisterFile();
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "QuarantineOperations error {0}", e.ToString());
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            UnRegisterFile();

            RestoreThreadPrivileges();
        }

        private void Validate()
        {
            if (_filePath != null)
            {
                if (!File.Exists(_filePath))
                {
                    throw new FileNotFoundException(_filePath);
                }

                if (DirectoryHelper.IsDirectory(_filePath))
                {
                    throw new ArgumentException(string.Format("{0} is a directory", _filePath));
                }

                // The id, not the path, is the key that RegisterFile waits on.
                _fileIdValid = FileHelper.GetFileUniqueId(_filePath, out _fileId);
                if (!_fileIdValid)
                {
                    throw new Exception(string.Format("Could not generate id for {0}", _filePath));
                }
            }
        }

        private void RegisterFile()
        {
            if (_filePath != null)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Registering file {0} with id {1}", _filePath, _fileId);

                lock (_lock)
                {
                    // TryAdd fails while another instance holds the id. Monitor.Wait releases
                    // _lock until UnRegisterFile calls PulseAll, and then the loop retries. There
                    // is no timeout, so this waits as long as the other instance stays undisposed.
                    while (!filesUnderProcessing.TryAdd(_fileId))
                    {
                        Monitor.Wait(_lock);
                    }

                    CallbackLogManager.Instance.DebugFormat(_source, "Id {0} is registered", _fileId);
                }
            }
        }

        private void UnRegisterFile()
        {
            if (_filePath != null && _fileIdValid)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Unregistering id {0}", _fileId);

                lock (_lock)
                {
                    filesUnderProcessing.TryRemove(_fileId);

                    // PulseAll is used because waiters may be waiting on different ids. Each one
                    // wakes, retries TryAdd, and waits again if its id is still held.
                    Monitor.PulseAll(_lock);
                }
            }
        }

        private void ApplyThreadPrivileges()
        {
            var privilegesToEnable = new List<Privilege>
                                         {
                                             Privilege.SE_BACKUP_NAME,
                                             Privilege.SE_RESTORE_NAME,
                                             Privilege.SE_SHUTDOWN_NAME,
                                             Privilege.SE_SECURITY_NAME,
                                             Privilege.SE_CHANGE_NOTIFY_NAME
                                         };
            // The helper keeps the adjusted privileges until RestoreThreadPrivileges disposes it.
            _privilegeHelper = new AdjustPrivilegeHelper(TokenSource.CurrentThreadToken, privilegesToEnable);
        }

        private void RestoreThreadPrivileges()
        {
            if (_privilegeHelper != null)
            {
                _privilegeHelper.Dispose();
            }
        }

        private void GetHashDetails()
        {
            try
            {
                GetHashDetailsInternal();
            }
            catch (FileNotFoundException e)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails FileNotFoundException: {0}", e.ToString());
                throw;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails Exception: {0}", e.ToString());
                // For any failure other than a missing file, the path is handed to
                // ReleaseFileLocks and hashing is retried once. A second failure propagates to the
                // caller.
                ReleaseFileLocks(_filePath);
                GetHashDetailsInternal();
            }
        }

        private void GetHashDetailsInternal()
        {
            if (_isFileStream)
            {
                HashDetailsHelper.GetHashDetails(_fileContent, ref _hashDetails);
            }
            else
            {
                HashDetailsHelper.GetHashDetails(_filePath, ref _hashDetails);
            }
        }

        #region delete operation

        /// <summary>
        /// With no path given, the instance's file is used. Ownership of the parent directory is
        /// taken and lock holders are released before the file is opened. False-positive,
        /// false-positive-termination and missing-file errors propagate unchanged. Any other
        /// failure, including one from deleting hard links, schedules the path for deletion on
        /// reboot and surfaces as RebootRequiredException.
        /// </summary>
        public void DeleteFile(string filePath = null, bool checkForLinks = true)
        {
            var f = filePath ?? _filePath;

            try
            {
                if (!File.Exists(f))
                {
                    throw new FileNotFoundException(f);
                }

                CallbackLogManager.Instance.InfoFormat(_source, "Delete starts for file='{0}'", f);

                FileSecurityHelper.TakeOwnership(Path.GetDirectoryName(f));
                
                ReleaseFileLocks(f);

                // Remove file attributes that causes the delete operation to fail
                File.SetAttributes(f, FileAttributes.Normal);

                IEnumerable<string> fileLinks = null;

                // Use the DELETE flag to prevent concurrent overwrites or deletes
                // Block FILE_SHARE_DELETE flag but not FILE_SHARE_READ since SVE running in parallel can truly block
                using (var fileHandle = FileHelper.LockFile(f))
                {
                    if (ReparsePointHelper.ExistsInParentsDirectories(f))
                    {
                        // Throwing this type makes the catch below rethrow it instead of
                        // scheduling deletion on reboot.
                        throw new FalsePositiveDeletionException("Parent folder is redirected");
                    }
                    if (fileHandle.IsInvalid)
                    {
                        throw new Exception("Cannot lock file");
                    }

                    // Other hard links are collected while the handle is open, but only when the
                    // link count exceeds one and checkForLinks is set. DeleteFileLinks passes
                    // false, so link deletion does not recurse.
                    if (checkForLinks && FileHelper.GetFileLinkCount(fileHandle) > 1)
                    {
                        fileLinks = FileHelper.GetFileLinks(f);
                    }

                    FileHelper.DeleteFile(fileHandle);
                }

                // Links are deleted only after the using block has closed the handle on the first
                // path.
                if (fileLinks != null)
                {
                    DeleteFileLinks(fileLinks);
                }
            }
            catch (Exception e)
            {
                if (e is FalsePositiveDeletionException ||
                    e is FalsePositiveTerminationException || 
                    e is FileNotFoundException)
                {
                    throw;
                }

                CallbackLogManager.Instance.ErrorFormat(_source,
                    "Unable to delete file -> try to flag it to delete it after reboot - Exception={0}", e.ToString());

                DeleteOnRebootHelper.AddFile(f);

                throw new RebootRequiredException(e.Message);
            }
        }

        #endregion

        #region file ops

        internal void ReleaseFileLocks(string filePath)
        {
            Rstrtmgr.REBOOT_REASON rebootReason = Rstrtmgr.REBOOT_REASON.RmRebootReasonNone;
            // The reboot reason is returned once for the whole list, so the flag test below either
            // lets every listed process be terminated or skips them all. A failure for one process
            // is logged and the loop continues.
            var processes = FileHelper.GetProcessesUsingFile(filePath, out rebootReason);
            foreach (var p in processes)
            {
                try
                {
                    if ((rebootReason & (Rstrtmgr.REBOOT_REASON.RmRebootReasonCriticalProcess | Rstrtmgr.REBOOT_REASON.RmRebootReasonCriticalService | Rstrtmgr.REBOOT_REASON.RmRebootReasonDetectedSelf)) == 0)
                    {
                        // Currently, if there's at least one of those flags, the file lock won't be released anyway thus theres no need to attempt terminating the process
                        TerminateProcess(p);
                    }
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "ReleaseFileLocks: Unable to terminate process {0} : {1}", p, e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs at most once per instance. For a file on disk it checks existence and takes
        /// ownership. Hashes are computed only when Md5 or Sha1 is missing. The path, the MD5 and
        /// all hash strings are then checked against the false-positive list, and a match throws
        /// FalsePositiveDeletionException.
        /// </summary>
        public void CheckFalsePositives(bool ignoreReputation)
        {
            if (!_checkFalsePositives)
            {
                if (!_isFileStream && !File.Exists(_filePath)) 
                {
                    throw new FileNotFoundException(_filePath);
                }

                if (!_isFileStream)
                {
                    FileSecurityHelper.TakeOwnership(_filePath);
                }

                if (String.IsNullOrEmpty(_hashDetails.Md5) || String.IsNullOrEmpty(_hashDetails.Sha1))
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails starts for file='{0}'", _filePath);

                    GetHashDetails();
                }

                CallbackLogManager.Instance.InfoFormat(_source, "HashDetails for file='{0}': {1}", _filePath, _hashDetails.ToString());

                var inFalsePositiveRegistry = FalsePositiveHelper.CheckFalsePositiveDeletion(_filePath, _hashDetails.Md5, _hashDetails.ToIEnumerableString(), ignoreReputation);
                _checkFalsePositives = true;
                if (inFalsePositiveRegistry)
                {
                    throw new FalsePositiveDeletionException(String.Format("file '{0}'", _filePath));
                }
            }
        }

        /// <summary>
        /// Tries every link even after one fails, and ignores links already gone. The last other
        /// exception is rethrown after the loop and reaches DeleteFile's catch.
        /// </summary>
        private void DeleteFileLinks(IEnumerable<string> fileLinks)
        {
            Exception failure = null;
            foreach (var fileLink in fileLinks)
            {
                try
                {
                    DeleteFile(fileLink, false);
                }
                catch (Exception e)
                {
                    if (!(e is FileNotFoundException))
                    {
                        Console.WriteLine("Error deleting file link {0} for {1} : {2}", fileLink, _filePath, e.Message);
                        failure = e;
                    }
                }
            }
            if (failure != null)
            {
                throw failure;
            }
        }

        #endregion

        #region restore operation

        /// <summary>
        /// ShouldRestore runs before anything is written. The archive at metadata.QuarantinePath is
        /// then decompressed with the policy password, and the saved attributes and descriptor are
        /// reapplied.
        /// </summary>
        public void RestoreFile(string pathToRestore, FileMetadata metadata, bool overwrite)
        {
            ShouldRestore(pathToRestore, overwrite);

            new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password).
                Decompress(metadata.QuarantinePath, pathToRestore);

            RestoreAccessControl(pathToRestore, metadata);
        }

        private static void RestoreAccessControl(string path, FileMetadata metadata)
        {
            var fileInfo = new System.IO.FileInfo(path);
            // A missing attribute value becomes default(FileAttributes), which is zero.
            fileInfo.Attributes = metadata.Attributes ?? default(FileAttributes);

            if (string.IsNullOrEmpty(metadata.Sddl))
            {
                // This fallback is also written back into the caller's metadata object.
                metadata.Sddl = "O:BAD:";
            }

            var fileSecurity = FileSecurityConverter.MakeFileSecurity(metadata.Sddl);
            // When no descriptor can be built from the SDDL, none is applied.
            if (fileSecurity != null)
            {
                FileSecurityHelper.TrySetAccessControl(path, fileSecurity);
            }
        }

        /// <summary>
        /// Public so a caller can run the same checks before restoring. A reparse point reported at
        /// the path or above it cancels the restore, and its target is resolved only for the log
        /// and the message.
        /// </summary>
        public void ShouldRestore(string pathToRestore, bool overwrite)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "ShouldRestore(path='{0}', overwrite={1})", pathToRestore, overwrite);

            if (!overwrite && File.Exists(pathToRestore))
            {
                throw new Exception("File already exists");
            }

            if (ReparsePointHelper.ExistsOrExistsInParentDirectories(pathToRestore))
            {
                var target = ReparsePointHelper.GetTargetOrGetTargetInParentDirectories(pathToRestore, false);
                CallbackLogManager.Instance.WarnFormat(_source, "path'{0}' contains a reparse point that targets '{1}' so the restoration is canceled", pathToRestore, target);
                throw new Exception(string.Format("path '{0}' contains a reparse point that targets '{1}'", pathToRestore, target));
            }
        }

        #endregion

        #region backup operation

        /// <summary>
        /// Needs the file on disk. Ownership is taken before the descriptor is read.
        /// FileShare.ReadWrite lets the read proceed while other handles hold the file open for
        /// writing. Hashes are whatever _hashDetails holds at this point, from the constructor or
        /// CheckFalsePositives. The central copy starts after the archive stream is closed, and the
        /// metadata is returned without waiting for it.
        /// </summary>
        public RemediationCommon.Entities.FileMetadata BackupFile(ClientIdentifier clientId)
        {
            if (!File.Exists(_filePath))
            {
                throw new FileNotFoundException(_filePath);
            }
            CallbackLogManager.Instance.InfoFormat(_source, "Backup starts for file='{0}'", _filePath);

            FileSecurityHelper.TakeOwnership(_filePath);

            var security = FileSecurityHelper.GetFileSecurity(_filePath);

            FileMetadata metadataInfo = null;
            using (var inputFileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                metadataInfo = GetMetadata(security, clientId, _hashDetails);

                new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password).
                    Compress(inputFileStream, metadataInfo.QuarantinePath, metadataInfo);
            }

            CopyQuarantineFileToCentralLocation(metadataInfo);
            return metadataInfo;
        }

        public RemediationCommon.Entities.FileMetadata BackupFileStream(ClientIdentifier clientId)
        {
            CallbackLogManager.Instance.InfoFormat(_source, "Backup file stream starts");

            FileMetadata metadataInfo = null;
            using (var inputFileStream = new MemoryStream(_fileContent))
            {
                // In-memory content has no file to read security from, so an administrator
                // descriptor is built and recorded.
                var fileSecurity = FileSecurityConverter.MakeAdministratorFileSecurity();
                metadataInfo = GetMetadata(fileSecurity, clientId, _hashDetails);

                new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password).
                    Compress(inputFileStream, metadataInfo.QuarantinePath, metadataInfo);
            }

            CopyQuarantineFileToCentralLocation(metadataInfo);
            return metadataInfo;
        }

        /// <summary>
        /// A new GUID names each archive, giving every backup its own quarantine path. Size,
        /// timestamp and attributes come from the file on disk. For content, they are its length
        /// and the current UTC time, and Attributes is left unset.
        /// </summary>
        private FileMetadata GetMetadata(FileSecurity fileSecurity, ClientIdentifier clientId,
            HashDetails md5AndSha)
        {
            var securityInfo = FileSecurityConverter.ToFileSecurityInfo(fileSecurity);
            var quarantineFileName = Guid.NewGuid().ToString();
            var info = new FileMetadata
            {
                InheritsAccess = securityInfo.InheritDACL,
                InheritsAudit = securityInfo.InheritSACL,
                IsFileStream = _isFileStream,
                OriginalPath = _filePath,
                QuarantineFileName = quarantineFileName,
                QuarantinePath = 
                    Path.Combine(PathProvider.QuarantineFolder, quarantineFileName),
                ClientId = clientId,
                QuarantineDate = DateTime.UtcNow,
                ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                MD5HashString = md5AndSha.Md5,
                SHAHashString = md5AndSha.Sha1,
                MachineName = Environment.MachineName,
                FileOwner = securityInfo.Owner,
                Sddl = fileSecurity == null ? null : fileSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.All)
            };

            if (!_isFileStream)
            {
                var fileInfo = new System.IO.FileInfo(info.OriginalPath);
                info.Attributes = fileInfo.Attributes;
                info.LastModificationTime = fileInfo.LastWriteTimeUtc;
                info.OriginalFileSize = (ulong)fileInfo.Length;
            }
            else
            {
                info.LastModificationTime = DateTime.UtcNow;
                info.OriginalFileSize = (ulong)_fileContent.Length;
            }
            return info;
        }

        #endregion

        #region Central Quarantine Folder Copy
        /// <summary>
        /// to copy a quarantined file to central location fetched from quarantine policy
        /// </summary>
        /// <param name="fileMetadata">fileMetadata</param>
        internal static void CopyQuarantineFileToCentralLocation(FileMetadata fileMetadata)
        {
            // Starts a new thread so the backup returns at once. The copy overwrites any existing
            // file, runs under ImpersonatorHelper, and is skipped when the policy path is blank.
            // Exceptions are caught because one escaping a thread would end the process. The
            // thread is not marked as background, so it can keep the process alive until the copy
            // ends.
            new Thread(() =>
            {
                try
                {
                    var destinationPath = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineCopyDestination.Path;
                    if (!string.IsNullOrWhiteSpace(destinationPath))
                    {
                        using (new ImpersonatorHelper())
                        {
	                     File.Copy(fileMetadata.QuarantinePath, Path.Combine(destinationPath, fileMetadata.QuarantineFileName), true);
                        }
                    }
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during the copy of the quarantine file into the central location - Exception={0}",
                        e.ToString());
                }
            }).Start();
        }
        #endregion

        #region terminate operation

        /// <summary>
        /// When the executable path resolves, a false-positive match throws before anything is
        /// changed, and ownership of the executable is taken before the kill. When no path
        /// resolves, the process is terminated without the check. The result comes from HasExited
        /// after Terminate returns, so true means the process is gone.
        /// </summary>
        public static bool TerminateProcess(Process p, bool ignoreReputation,
            ref HashDetails hashDetails)
        {
            string path;
            if (ProcessHelper.TryGetFullPath(p, out path))
            {
                if (FalsePositiveHelper.CheckFalsePositiveTermination(path, p.Id, ignoreReputation, ref hashDetails))
                {
                    throw new FalsePositiveTerminationException(string.Format("process '{0}' ({1})", path, p.Id));
                }

                CallbackLogManager.Instance.InfoFormat(_source, "Going to terminate the process '{0}' ({1})", path, p.Id);

                FileSecurityHelper.TakeOwnership(path);

                ProcessHelper.Terminate(p, 0xDEAD, 15000);
            }
            else
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Going to terminate process pid:{0}", p.Id);
                ProcessHelper.Terminate(p, 0xDEAD, 15000);
            }

            if (p.HasExited)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "The process '{0}' ({1}) terminated", path, p.Id);
                return true;
            }

            CallbackLogManager.Instance.ErrorFormat(_source, "Failed to kill the process '{0}' ({1})", path, p.Id);
            return false;
        }

        public bool TerminateProcess(Process p, bool ignoreReputation)
        {
            // Passes the instance's hash details by reference, so hashes the check produces are
            // kept.
            return TerminateProcess(p, ignoreReputation, ref _hashDetails);
        }

        private bool TryTerminateProcess(Process p, bool ignoreReputation)
        {
            try
            {
                return TerminateProcess(p, ignoreReputation);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as TerminateProcess(pid) with ignoreReputation left false.
        /// </summary>
        public void KillProcess(Int32 pid)
        {
            TerminateProcess(pid);
        }

        public void TerminateProcess(int pid, bool ignoreReputation = false)
        {
            // Process.GetProcessById throws when no process has this id.
            Process p = Process.GetProcessById(pid);

            if (!TerminateProcess(p, ignoreReputation))
            {
                throw new ProcessTerminationFailureException(string.Format("Failed to terminate the process {0}", pid));
            }
        }

        /// <summary>
        /// Every process running the executable is attempted, even after one fails. Any failure,
        /// including a false-positive match, ends in one exception. When no process matches, the
        /// call succeeds.
        /// </summary>
        public void TerminateProcess(string executable, bool ignoreReputation = false)
        {
            var failed = 0;
            ProcessHelper.GetProcessByPath(executable).ToList()
                .ForEach(process =>
                {
                    if (!TryTerminateProcess(process, ignoreReputation))
                    {
                        failed++;
                    }
                });

            if (failed != 0)
            {
                throw new Exception(string.Format("Failed to kill the process '{0}'", executable));
            }
        }

        #endregion
    }
}
