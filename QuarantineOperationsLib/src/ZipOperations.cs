/*
 * Builds and reads the password-protected quarantine archives that hold a file entry and an XML
 * metadata entry. Compress and Decompress both route through UseTemporaryDestination, which runs
 * the archive work against a file in the working folder and only then copies the result to the
 * requested path. It creates the target folder when missing and takes ownership of it when access
 * is denied. The static GetMetadata reads only the metadata entry, so an archive can be inspected
 * without an instance. The temporary file is removed before and after each operation, and a failed
 * removal is only logged.
 */
using System;
using System.IO;
using ValteTra.Helper;
using ValteTra.Core;
using ValteTra.Entities;
using ValteTra.Helper.Log;
using ValteTra.Helper.FileSecurity;
using ValteTra.NativeCode;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using Telemetry;
using RemediationCommon.Misc;

namespace QuarantineOperationsLib
{
    public class ZipOperations
    {
        private static readonly Type _source = typeof(ZipOperations);
        /// <summary>
        /// InternalCompress writes entries under these names, and GetMetadata and
        /// InternalDecompress look them up by name, so changing either name makes archives already
        /// written unreadable.
        /// </summary>
        public static readonly string file_entry = "file_entry";
        public static readonly string metadata_entry = "metadata_entry";

        /// <summary>
        /// The same password encrypts in Compress and decrypts in Decompress, so an instance can
        /// only extract archives made with a matching password.
        /// </summary>
        private readonly string _password;

        public ZipOperations(string password)
        {
            _password = password;
        }

        public static FileMetadata GetMetadata(string archivePath, string password)
        {
            // The archive password is not used to read metadata, so the metadata entry is read
            // without one.
            var xmlString = RemediationCommon.Helper.ZipHelper.GetEntryString(archivePath, metadata_entry, null);
            // The deserialized paths come straight from the archive and are not checked here.
            return XMLHelper.XMLDeserializeObject<FileMetadata>(xmlString);
        }

        public void Compress(Stream source, string dest, FileMetadata fileMetadata)
        {
            // Passes overwrite false, so compressing to an existing archive path throws before
            // anything is written.
            UseTemporaryDestination(dest, (tempDest) =>
            {
                InternalCompress(source, tempDest, fileMetadata);
            }, false);
        }

        public void Decompress(string source, string dest)
        {
            // Extraction passes overwrite true; refusing an existing target is left to callers
            // such as ShouldRestore.
            UseTemporaryDestination(dest, (tempDest) =>
            {
                InternalDecompress(source, tempDest);
            }, true);
        }

        private void UseTemporaryDestination(string askingDestination, Action<string> act, bool overwrite)
        {
            // Work happens in a temp file named after the destination, so a failed step never
            // leaves a partial file at the real path.
            var workingDestination = Path.Combine(PathProvider.WorkingFolder, Path.GetFileName(askingDestination));
            // Clears any leftover from an earlier failed run under the same name.
            SafeDeleteOfTempFile(workingDestination);
            try
            {
                // Checked only after the temp file is cleared; compression refuses to replace an
                // archive, extraction may overwrite.
                if (!overwrite && File.Exists(askingDestination))
                {
                    throw new Exception("Destination file already exits and can't be overriden");
                }
                
                act(workingDestination);

                var directory = Path.GetDirectoryName(askingDestination);
                if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                try
                {
                    // Copying rather than moving keeps the temp file for the retry below; the
                    // finally block deletes it.
                    File.Copy(workingDestination, askingDestination, true);
                }
                catch (UnauthorizedAccessException)
                {
                    // On denied access the directory is taken over and copied once more; if
                    // ownership fails the denial is thrown on.
                    if (FileSecurityHelper.TakeOwnership(Path.GetDirectoryName(askingDestination)))
                    {
                        File.Copy(workingDestination, askingDestination, true);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception e)
                {
                    LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, "ZipOperation failed", e,
                        TelemetryStability.Exception);
                    throw;
                }
            }
            finally
            {
                // Runs on success and failure alike; if the delete fails, it is logged and any
                // pending exception still propagates.
                SafeDeleteOfTempFile(workingDestination);
            }
        }


        private static bool SafeDeleteOfTempFile(string workingDestination)
        {
            if (!File.Exists(workingDestination))
            {
                return true;
            }

            Exception ex;
            if (SafeDeleteFile(workingDestination, out ex))
            {
                return true;
            }

            LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, string.Format("Couldn't delete {0}.", workingDestination), ex,
                TelemetryStability.Exception);
            return false;

        }

        /// <summary>
        /// Wraps File.Delete so the caller gets the exception as a value instead of a throw; ex is
        /// null on success.
        /// </summary>
        private static bool SafeDeleteFile(string workingDestination, out Exception ex)
        {
            try
            {
                ex = null;
                File.Delete(workingDestination);
                return true;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }

        private void InternalCompress(Stream source, string dest, FileMetadata fileMetadata)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Encrypt the file and create the archive (file size={0})", SizeHelper.ToPrettySize(source.Length, 2));

            // The metadata is serialized to XML and stored as its own entry beside the file
            // content in the archive at dest.
            ZipCryptoHelper.EncryptAndCompress(source, XMLHelper.XMLSerialize(fileMetadata, false, false), file_entry, metadata_entry, dest, _password);

            CallbackLogManager.Instance.DebugFormat(_source, "archive creation finished");
        }

        private void InternalDecompress(string source, string dest)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Uncompress and decrypt file/stream and metadata (size={0})", SizeHelper.ToPrettySize(source.Length, 2));

            ZipCryptoHelper.DecryptAndExtract(source, dest, file_entry, _password);

            CallbackLogManager.Instance.DebugFormat(_source, "archive uncompression finished");
        }

    }
}
