/*
 * Brings in a quarantine archive made elsewhere. Import reads the archive's metadata with the
 * given password. When alterOriginalPath is set, AlterMetadata moves the quarantine and restore
 * paths under the local folders, and IsUnderFolder rejects any result that leaves them before the
 * archive is copied in. Any exception is logged with telemetry.
 */
using System;
using System.IO;
using ValteTra.Core;
using ValteTra.Helper.Log;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Misc;
using Telemetry;

namespace QuarantineOperationsLib
{
    public static class QuarantineImport
    {
        private static readonly Type _source = typeof (QuarantineImport);

        public static FileMetadata Import(string archivePath, string password,
            string importedQuarantineFilesRestorePath, string quarantineDir, bool alterOriginalPath = true)
        {
            FileMetadata metadata = null;
            try
            {
                metadata = ZipOperations.GetMetadata(archivePath, password);
                // Paths are rebased and checked before File.Copy, so nothing is written when the
                // metadata points outside the allowed folders. File.Copy does not overwrite, so an
                // existing target also throws.
                if (alterOriginalPath)
                {
                    AlterMetadata(metadata, importedQuarantineFilesRestorePath, quarantineDir);
                    File.Copy(archivePath, metadata.QuarantinePath);
                }
	            else //Import local Files as AS : Raise Security issue to request needed permissions on imported files
	            {
					// The archived descriptor is replaced by the same fixed SDDL string that
					// RestoreAccessControl falls back to.
					metadata.Sddl = "O:BAD:";
	            }
                return metadata;
            }
            catch (Exception e)
            {
                LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, "ZipOperation failed, could not import file", e,
                    TelemetryStability.Exception);
            }
            // On failure this returns null, so the caller stops.
            return null;
        }

        private static void AlterMetadata(FileMetadata metadata, string importedQuarantineFilesRestorePath, string quarantineDir)
        {
            // The parts are joined as plain strings, so quarantineDir needs a trailing separator.
            // For example, 'D:\Q\' with an archived path 'X:\old\abc' gives 'D:\Q\abc'.
            var quarantinePath = quarantineDir + Path.GetFileName(metadata.QuarantinePath);
            var filePath = metadata.OriginalPath;
            // Example: root 'E:\R\', machine 'PC1' and original 'C:\data\a.exe' give
            // 'E:\R\PC1\C\data\a.exe'. Dropping the colon turns the drive letter into a folder
            // name.
            var originalPath = importedQuarantineFilesRestorePath + metadata.MachineName + "\\" +
                               filePath.Replace(":", string.Empty);

            if (!IsUnderFolder(quarantinePath, quarantineDir))
            {
                throw new InvalidDataException(string.Format("Quarantine path '{0}' is outside of '{1}'", quarantinePath, quarantineDir));
            }
            if (!IsUnderFolder(originalPath, importedQuarantineFilesRestorePath))
            {
                throw new InvalidDataException(string.Format("Restore path '{0}' is outside of '{1}'", originalPath, importedQuarantineFilesRestorePath));
            }

            metadata.QuarantinePath = quarantinePath;
            metadata.OriginalPath = originalPath;
        }

        /// <summary>
        /// Path.GetFullPath resolves '..' before the prefix test, so 'D:\Q\..\x' is rejected for
        /// 'D:\Q\'. An empty folder means the current directory.
        /// </summary>
        private static bool IsUnderFolder(string path, string folder)
        {
            var folderFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (string.IsNullOrEmpty(folder) || folder.EndsWith("\\") || folder.EndsWith("/"))
            {
                folderFull = folderFull.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
