/*
 * File operations built on .NET file classes and native Windows calls, with Mono.Unix system calls
 * taking over wherever EnvironmentHelper.IsUnix is true. Several methods feed each other.
 * ReplaceFile can pass its backup to MarkToDeleteAfterReboot, and UnMarkToDeleteAfterReboot can
 * strip the resulting Windows entries from the PendingFileRenameOperations registry value. A
 * handle from LockFile can go to DeleteFile(SafeFileHandle) or GetFileLinkCount, and both
 * GetFileInformation overloads fill one BY_HANDLE_FILE_INFORMATION, either from a Windows handle
 * query or from stat through ToFileInformation. Many native failures are logged through
 * CallbackLogManager and returned as false, 0, -1 or empty results, while the .NET calls in
 * CopyFile, ReplaceFile and DeleteFile(string) can throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ValteTra.NativeCode;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace ValteTra.Helper
{
    public class FileHelper
    {
        private static Type _source = typeof(FileHelper);

        public static void CopyFile(string srcPath, string dstPath)
        {
            // The destination directory is created first, so it exists afterwards even when the
            // source is missing and nothing is copied.
            Directory.CreateDirectory(Path.GetDirectoryName(dstPath));
            if (!File.Exists(srcPath))
            {
                Log.CallbackLogManager.Instance.DebugFormat(_source, "file: {0} not exist", srcPath);
                return;
            }

            Log.CallbackLogManager.Instance.DebugFormat(_source, "Copying file from: {0} to: {1}", srcPath, dstPath);
            FileInfo finfo = new FileInfo(srcPath);
            finfo.CopyTo(dstPath, true);
        }

        /// <summary>
        /// Replaces existed file and in case of success, moves it into the backup directory
        /// </summary>
        /// <param name="srcPath">Source file to copy</param>
        /// <param name="dstPath">Destination file</param>
        /// <param name="backup">Backup directory where to move replaced file</param>
        /// <param name="deleteAfterReboot">True to mark the new backup file for deletion after reboot</param>
        public static void ReplaceFile(string srcPath, string dstPath, string backup, bool deleteAfterReboot = false)
        {
            if (!File.Exists(srcPath))
            {
                Log.CallbackLogManager.Instance.DebugFormat(_source, "file: {0} not exist", srcPath);
                return;
            }

            Directory.CreateDirectory(backup);

            Log.CallbackLogManager.Instance.DebugFormat(_source, "Replacing file from: {0} to: {1}", srcPath, dstPath);
            FileInfo finfo = new FileInfo(srcPath);
            // A fresh GUID as the file name keeps backups from repeated replacements into one
            // directory apart.
            string backupFile = Path.Combine(backup, Guid.NewGuid().ToString());
            // FileInfo.Replace puts the source in dstPath's place and moves the previous
            // destination to backupFile, so srcPath is gone afterwards. dstPath must already
            // exist, and true makes the call ignore metadata merge errors.
            finfo.Replace(dstPath, backupFile, true);
            if (deleteAfterReboot)
            {
                // The backup of the replaced file, not the new file, is what gets scheduled for
                // deletion.
                MarkToDeleteAfterReboot(backupFile);
            }
        }

        public static void DeleteFile(string path)
        {
            if (!File.Exists(path))
            {
                Log.CallbackLogManager.Instance.DebugFormat(_source, "file: {0} does not exist", path);
                return;
            }

            // A missing file was a logged no-op above; any other failure, such as an access or
            // sharing error, comes out as an exception from File.Delete.
            File.Delete(path);
        }

        /// <summary>
        /// Deletes through an open handle instead of a path. On Windows it sets the delete
        /// disposition, so the name goes away once every handle is closed; the handle needs delete
        /// access, which LockFile requests. On failure it logs the last Win32 error and returns
        /// false.
        /// </summary>
        public static bool DeleteFile(SafeFileHandle handle)
        {
            // Unix: the open file's name is unlinked; the data goes when the last handle closes.
            if (EnvironmentHelper.IsUnix)
            {
                // The path is read back from the /proc/self/fd link of the descriptor held in the
                // handle, and unlink returns 0 on success.
                return Mono.Unix.Native.Syscall.unlink(Mono.Unix.UnixPath.ReadLink("/proc/self/fd/" + handle.DangerousGetHandle())) == 0;
            }
            Kernel32.FileInformation fileDeleteInformation = new Kernel32.FileInformation();
            fileDeleteInformation.FILE_DISPOSITION_INFO.DeleteFile = true;
            // Only the size of the disposition member is passed, not the size of the whole
            // FileInformation value.
            bool isDeleted = Kernel32.SetFileInformationByHandle(handle, FileInformationClass.FileDispositionInfo, ref fileDeleteInformation, Marshal.SizeOf(fileDeleteInformation.FILE_DISPOSITION_INFO));

            if (!isDeleted)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, string.Format("DeleteUsingHandle error: {0}", Marshal.GetLastWin32Error()));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns any exception from DeleteFile into a logged false. A file that is already missing
        /// counts as success and returns true.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                DeleteFile(path);
                return true;
            }
            catch (Exception ex)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, "Unable to delete file '" + path + "' - exception=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Calls the native delete directly with no existence check; its result is discarded and
        /// nothing is logged.
        /// </summary>
        public static void DeleteFileUsingWinApi(string file)
        {
            Kernel32.DeleteFile(file);
        }

        /// <summary>
        /// Sums the lengths of the listed files that exist and skips the rest with a log line. For
        /// example, files of 100 and 250 bytes plus one missing path give 350, and an empty list
        /// gives 0.
        /// </summary>
        public static long GetFilesSize(List<string> files)
        {
            Log.CallbackLogManager.Instance.Debug(_source, "Calculating files size");
            long filesSize = 0;
            foreach (string filePath in files)
            {
                FileInfo finfo = new FileInfo(filePath);
                if (!finfo.Exists)
                {
                    Log.CallbackLogManager.Instance.DebugFormat(_source, "file: {0} not exist", filePath);
                    continue;
                }

                filesSize += finfo.Length;
            }

            return filesSize;
        }

        /// <summary>
        /// On Windows, MoveFileEx with a null target and the delay-until-reboot flag queues the
        /// file for deletion at the next start; the queued entry is what UnMarkToDeleteAfterReboot
        /// edits. A missing file is skipped, and the native result is only logged.
        /// </summary>
        public static void MarkToDeleteAfterReboot(string file)
        {
            // Unix deletes files that are in use, so there is nothing to wait for a reboot for.
            if (EnvironmentHelper.IsUnix)
            {
                TryDeleteFile(file);
                return;
            }
            if (File.Exists(file))
            {
                bool res = Kernel32.MoveFileEx(file, null, Kernel32.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                Log.CallbackLogManager.Instance.DebugFormat(_source, "{0} marked to delete after reboot, returned: {1}", file, res);
            }
        }

        public static void UnMarkToDeleteAfterReboot(string file)
        {
            UnMarkToDeleteAfterReboot(new[] { file });
        }

        /// <summary>
        /// Removes queued reboot operations whose source mentions any of the given files by
        /// rewriting the PendingFileRenameOperations value in HKEY_LOCAL_MACHINE. Nothing is
        /// changed for null or empty input, when reading the value throws, or when the value is
        /// absent or not a string array.
        /// </summary>
        public static void UnMarkToDeleteAfterReboot(IEnumerable<string> files)
        {
            if (files == null || files.Count() == 0)
                return;

            object pendingValue;
            try
            {
                pendingValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", null);
            } catch (Exception ex)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, "UnMarkToDeleteAfterReboot: Error reading registry key {0}", ex.Message);
                return;
            }
            string[] currentPendingFiles = pendingValue as string[];
            if (currentPendingFiles == null || currentPendingFiles.Count() == 0)
                return;

            // Relative paths are left out, so only rooted ones can match. The test is an ordinal
            // substring search, which lets C:\a.tmp match an entry stored as \??\C:\a.tmp.
            var rootedPaths = files.Where(f => PathHelper.IsPathRooted(f));

            List<string> newPendingFiles = new List<string>();
            // The bound i + 1 < Length keeps every read inside a full pair, so a trailing unpaired
            // entry is not written back. Example: [\??\C:\a, '', \??\C:\b, \??\C:\c] with files
            // {C:\a} leaves [\??\C:\b, \??\C:\c].
            for (int i = 0; i + 1 < currentPendingFiles.Length; i += 2)
            {
                // Entries come in source/target pairs. A pair whose source matches is dropped
                // whole; every other pair is written back with its own target.
                string pendingFile = currentPendingFiles[i];
                if (rootedPaths.Any(f => pendingFile.Contains(f)))
                    continue;

                newPendingFiles.Add(pendingFile);
                newPendingFiles.Add(currentPendingFiles[i + 1]);
            }

            try
            {
                // The value is written back as REG_MULTI_SZ even when no pair was removed, and as
                // an empty array when all were. A failed write is only logged.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", newPendingFiles.ToArray(), RegistryValueKind.MultiString);
            }
            catch (Exception ex)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, "UnMarkToDeleteAfterReboot: Failed setting new value in registry: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Any IOException or denied access counts as locked, including errors that are not sharing
        /// violations; a missing file reports unlocked.
        /// </summary>
        public static bool IsLocked(string path, FileAccess access = FileAccess.ReadWrite)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                // FileShare.None makes the open fail while any other handle is open on the file,
                // and the default ReadWrite access also fails on a read-only file. The answer only
                // holds for that moment.
                using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open, access, FileShare.None)))
                {
                    reader.Close();
                }
                return false;
            }
            catch(IOException)
            {
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Compute the unique id of a file considering its volume and index
        /// Substitute for Utf16ToUtf8OrderPreserving
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public static bool GetFileUniqueId(string filepath, out int uniqueId)
        {
            // Stays -1 when the file information cannot be read.
            uniqueId = -1;
            Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo;
            if (GetFileInformation(filepath, out fileInfo))
            {
#pragma warning disable 618
                // The id is the sum of the three fields' hash codes, and a UInt32 hash code is its
                // value as an int. For example, volume 16, index high 0 and index low 5 give 21.
                uniqueId = fileInfo.VolumeSerialNumber.GetHashCode() + fileInfo.FileIndexHigh.GetHashCode() + fileInfo.FileIndexLow.GetHashCode();
#pragma warning restore 618
                return true;
            }

            return false;
        }

        /// <summary>
        /// A failed read returns 0, which no existing file reports through a path, since such a
        /// file has at least one name.
        /// </summary>
        public static int GetFileLinkCount(string filepath)
        {
            Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo;
            if (GetFileInformation(filepath, out fileInfo))
            {
                return (int)fileInfo.NumberOfLinks;
            }

            return 0;
        }

        public static int GetFileLinkCount(SafeFileHandle handle)
        {
            Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo;
            if (GetFileInformation(handle, out fileInfo))
            {
                return (int)fileInfo.NumberOfLinks;
            }

            return 0;
        }

        /// <summary>
        /// On Windows the file is opened with read, write and delete sharing so other holders are
        /// not blocked, and with backup semantics so directories can be opened too. If CreateFile
        /// fails, the invalid handle makes the query fail, and the last error is logged in hex. On
        /// Unix, stat follows symbolic links.
        /// </summary>
        private static bool GetFileInformation(string filepath, out Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo)
        {
            fileInfo = new Kernel32.BY_HANDLE_FILE_INFORMATION();
            if (EnvironmentHelper.IsUnix)
            {
                Mono.Unix.Native.Stat stat;
                return Mono.Unix.Native.Syscall.stat(filepath, out stat) == 0 && ToFileInformation(stat, out fileInfo);
            }

            using (SafeFileHandle handle = new SafeFileHandle(Kernel32.CreateFile(filepath, EFileAccess.GenericRead, EFileShare.Read | EFileShare.Write | EFileShare.Delete, IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Archive | EFileAttributes.BackupSemantics, IntPtr.Zero), true))
            {
                if (GetFileInformation(handle, out fileInfo))
                {
                    return true;
                }
            }

            Log.CallbackLogManager.Instance.ErrorFormat(_source, string.Format("Could not retrieve file information for {0} ({1:X8})", filepath, Marshal.GetLastWin32Error()));
            return false;
        }

        private static bool GetFileInformation(SafeFileHandle handle, out Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo)
        {
            if (EnvironmentHelper.IsUnix)
            {
                Mono.Unix.Native.Stat stat;
                fileInfo = new Kernel32.BY_HANDLE_FILE_INFORMATION();
                // The SafeFileHandle value is used as the file descriptor, matching what LockFile
                // stores on Unix.
                return Mono.Unix.Native.Syscall.fstat((int)handle.DangerousGetHandle(), out stat) == 0 && ToFileInformation(stat, out fileInfo);
            }
            return Kernel32.GetFileInformationByHandle(handle, out fileInfo);
        }

        /// <summary>
        /// Unix: the device, inode and link count that stat gives stand for the volume, file index
        /// and number of links.
        /// </summary>
        private static bool ToFileInformation(Mono.Unix.Native.Stat stat, out Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo)
        {
            // The 64-bit inode is split into two 32-bit halves: st_ino 0x100000002 gives
            // FileIndexHigh 1 and FileIndexLow 2. The device number is cut to 32 bits.
            fileInfo = new Kernel32.BY_HANDLE_FILE_INFORMATION
            {
                VolumeSerialNumber = (uint)stat.st_dev,
                FileIndexHigh = (uint)(stat.st_ino >> 32),
                FileIndexLow = (uint)stat.st_ino,
                NumberOfLinks = (uint)stat.st_nlink
            };
            return true;
        }

        /// <summary>
        /// The caller owns the returned handle, and disposing it releases the lock. On Windows no
        /// sharing is allowed, so other opens fail while it is held, and delete access is included
        /// so DeleteFile(SafeFileHandle) can remove the file through it. Failure gives an invalid
        /// handle rather than an exception.
        /// </summary>
        public static SafeFileHandle LockFile(string filePath)
        {
            // Unix has no share modes: the file is opened for reading and writing, and an invalid
            // handle is returned when that fails.
            if (EnvironmentHelper.IsUnix)
            {
                return new SafeFileHandle((IntPtr)Mono.Unix.Native.Syscall.open(filePath, Mono.Unix.Native.OpenFlags.O_RDWR), true);
            }
            return new SafeFileHandle(Kernel32.CreateFile(filePath, EFileAccess.GenericRead | EFileAccess.GenericWrite | EFileAccess.Delete, EFileShare.None, IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Normal, IntPtr.Zero), true);
        }

        public static IEnumerable<string> GetFileLinks(string filepath)
        {
            var links = new List<string>();
            // Unix cannot list the other names of a file.
            if (EnvironmentHelper.IsUnix)
            {
                return links;
            }

            uint stringLength = 0;
            int errorCode = 0;
            StringBuilder sb = new StringBuilder();

            // The first call passes an empty buffer to learn the needed length. On E_MORE_DATA the
            // buffer is resized to that length and the call is repeated.
            IntPtr findHandle = Kernel32.FindFirstFileNameW(filepath, 0, ref stringLength, sb);
            errorCode = Marshal.GetLastWin32Error();
            if (errorCode == Winerror.E_MORE_DATA)
            {
                sb = new StringBuilder((int)stringLength);
                findHandle = Kernel32.FindFirstFileNameW(filepath, 0, ref stringLength, sb);
                errorCode = Marshal.GetLastWin32Error();
            }

            // -1 is the invalid handle value returned when no name could be found.
            if (findHandle.ToInt32() != -1)
            {
                do
                {
                    // The reported length counts the terminating null, hence the - 1: a
                    // 12-character name gives stringLength 13.
                    links.Add(sb.ToString(0, (int)stringLength - 1));

                    // Each further name takes two calls: a zero-length probe that fails with
                    // E_MORE_DATA, then the loop condition repeats the call with a buffer of the
                    // reported size. Any other outcome of the probe, including the end of the
                    // list, stops the loop.
                    stringLength = 0;
                    bool success = Kernel32.FindNextFileNameW(findHandle, ref stringLength, sb);
                    errorCode = Marshal.GetLastWin32Error();
                    if (success || errorCode != Winerror.E_MORE_DATA)
                    {
                        break;
                    }

                    sb = new StringBuilder((int)stringLength);
                } while (Kernel32.FindNextFileNameW(findHandle, ref stringLength, sb));

                Kernel32.FindClose(findHandle);
            }

            // Enumeration normally ends with E_HANDLE_EOF; any other last error is logged, and the
            // names gathered so far are still returned.
            if (errorCode != Winerror.E_HANDLE_EOF)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, string.Format("Error in GetFileLinks for file {0} ({1:X8})", filepath, errorCode));
            }

            return links;
        }

        /// <summary>
        /// The first argument is the new name and the second is the existing file; failure returns
        /// false without logging.
        /// </summary>
        public static bool CreateHardLink(string fileName, string existingFileName)
        {
            return Kernel32.CreateHardLink(fileName, existingFileName, IntPtr.Zero);
        }

        /// <summary>
        /// Get the list of apps currently using a particular file.Based off
        /// http://wyupdate.googlecode.com/svn/trunk/wyUpdate/Core/FileLockChecker.cs
        //  https://stackoverflow.com/questions/317071/how-do-i-find-out-which-process-is-locking-a-file-using-net
        /// </summary>
        /// <param name="filePath">File path to check</param>
        /// <returns>Process ids List using the given file</returns>
        public static IEnumerable<int> GetProcessesUsingFile(string filePath, out Rstrtmgr.REBOOT_REASON rebootReason)
        {
            var processIds = new List<int>();
            rebootReason = Rstrtmgr.REBOOT_REASON.RmRebootReasonNone;
            uint sessionHandle = 0;
            // A Restart Manager session is started under a fresh GUID key, the one file is
            // registered, and the list of processes holding it is requested. Every failure inside
            // is caught and logged, so the caller gets an empty or partial list instead of an
            // exception, and the finally block ends the session if one was started.
            try
            {
                String sessionKey = Guid.NewGuid().ToString();
                int result = Rstrtmgr.RmStartSession(out sessionHandle, 0, sessionKey);
                if (result != 0)
                {
                    throw new Exception(string.Format("Unable to start session (Error {0:X8})", result));
                }

                result = Rstrtmgr.RmRegisterResources(sessionHandle, 1, new string[] { filePath }, 0, null, 0, null);
                if (result != 0)
                {
                    throw new Exception(string.Format("Could not register resource (Error {0:X8})", result));
                }

                // The first RmGetList call passes no buffer to learn how many entries are needed,
                // and a 0 result there means no process holds the file. Otherwise a buffer of that
                // size is filled, and if more processes appeared in between, E_MORE_DATA repeats
                // the loop. Example: two holders give needed 2 on the first call, then 0 with a
                // count of 2 on the second.
                while (true)
                {
                    uint procInfoNeeded = 0;
                    uint procInfoCount = 0;
                    uint reason = (uint)rebootReason;

                    result = Rstrtmgr.RmGetList(sessionHandle, out procInfoNeeded, ref procInfoCount, null, ref reason);
                    if (result != Winerror.E_MORE_DATA)
                    {
                        if (result != 0)
                        {
                            throw new Exception(string.Format("Failed to get size of result (Error {0:X8})", result));
                        }
                        break;
                    }

                    Rstrtmgr.RM_PROCESS_INFO[] processInfo = new Rstrtmgr.RM_PROCESS_INFO[procInfoNeeded];
                    procInfoCount = procInfoNeeded;

                    result = Rstrtmgr.RmGetList(sessionHandle, out procInfoNeeded, ref procInfoCount, processInfo, ref reason);
                    if (result == 0)
                    {
                        for (int i = 0; i < procInfoCount; i++)
                        {
                            Log.CallbackLogManager.Instance.ErrorFormat(_source, "Used by {0}, pid {1}", processInfo[i].strAppName, processInfo[i].Process.dwProcessId);
                            processIds.Add(processInfo[i].Process.dwProcessId);
                        }
                        // The reboot reason is copied out only after a successful listing;
                        // otherwise it stays RmRebootReasonNone.
                        rebootReason = (Rstrtmgr.REBOOT_REASON)reason;
                        break;
                    }

                    if (result != Winerror.E_MORE_DATA)
                    {
                        throw new Exception(string.Format("Could not get list of processes (Error {0:X8})", result));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.CallbackLogManager.Instance.ErrorFormat(_source, "Exception in GetUsingProcesses: {0}", ex.ToString());
            }
            finally
            {
                // A zero handle means the session never started, so there is nothing to end.
                if (sessionHandle != 0)
                {
                    int endResult = Rstrtmgr.RmEndSession(sessionHandle);
                    if (endResult != 0)
                    {
                        Log.CallbackLogManager.Instance.ErrorFormat(_source, "RmEndSession failure: {0:X8}", endResult);
                    }
                }
            }

            return processIds;
        }
    }
}
