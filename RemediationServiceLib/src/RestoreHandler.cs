/*
 * Restores a quarantined file from its archive to either its original path or a path the caller
 * gives, and records the restore against the quarantine entry. A handler is built either from
 * fresh arguments or, for a resumed request, from the stored RestorationRequest row.
 * ExecuteOperation resolves the target path, reads the archive metadata and adjusts it, writes the
 * file back and, when the flag asks for it, deletes the archive. The quarantine row then gets this
 * request's id as RestoreId, and also as DeleteId when the archive was deleted.
 */
using System;
using System.Data.Linq;
using System.IO;
using QuarantineOperationsLib;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using Telemetry;

namespace RemediationServiceLib
{
    sealed class RestoreHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(RestoreHandler);
        private string _filePath;
        private readonly FileRestoreFlags _flags;
        private readonly string _customRestorePath;

        /// <summary>
        /// C'tor that is explicitly called when there is a un-finished request
        /// </summary>
        /// <param name="unfinishedRequestId">the un-finished request id to restart</param>
        public RestoreHandler(Int64 unfinishedRequestId)
                : base(unfinishedRequestId, RequestType.Restore)
        {
            // Only the quarantine id and custom path are read back from the stored row; flags are
            // not stored, so _flags keeps its default value on a resumed restore.
            RemediationDBLib.Request request;
            _db.GetRequest(unfinishedRequestId, out request);

            RestorationRequest restorationRequest = new RestorationRequest();
            restorationRequest.GetRequestById(unfinishedRequestId);

            _requestInfo.QuarantineId = restorationRequest.QuarantineId;
            _customRestorePath = restorationRequest.CustomRestorePath;
        }

        /// <summary>
        /// C'tor that is explicitly called (via the service)
        /// </summary>
        /// <param name="quarantineId">Quarantine ID </param>
        /// <param name="customRestorePath">Custom path for file restore</param>
        public RestoreHandler(Int64 requestId, Int64 quarantineId, string customRestorePath, FileRestoreFlags flags)
            : base(requestId, RequestType.Restore)
        {
            _requestInfo.QuarantineId = quarantineId;
            _flags = flags;
            _customRestorePath = customRestorePath;
        }

        /// <summary>
        /// A custom path is used exactly as given. Otherwise the original path comes from the
        /// quarantine record and, for file streams, is combined with FolderToRestoreFileStreams;
        /// for example, folder R and name a.txt give R\a.txt.
        /// </summary>
        private string GetRestorePath(string customRestorePath, Int64 quarantineId)
        {
            if (customRestorePath != null)
            {
                return customRestorePath;
            }

            string restorePath = RequestHandlerHelper.GetOriginalFilePath(_db, quarantineId);
            if (RequestHandlerHelper.GetIsFileStream(_db, quarantineId))
            {
                return Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, restorePath);
            }
            return restorePath;
        }

        /// <summary>
        /// Saved before ExecuteOperation runs, so the resume constructor can read the quarantine id
        /// and custom path back from this row.
        /// </summary>
        protected override void AddRequestDetails()
        {
            var restorationRequestData = new RestorationRequest
            {
                RequestId = _requestInfo.RequestId,
                QuarantineId = _requestInfo.QuarantineId,
                CustomRestorePath = _customRestorePath
            };
            _db.AddRequest(restorationRequestData);
        }

        protected override void ExecuteOperation()
        {
            // Looked up here, after the request is stored, so an unknown quarantine id is answered.
            _filePath = GetRestorePath(_customRestorePath, _requestInfo.QuarantineId);
            _source.InfoFormat("ExecuteOperation called for file {0}", _filePath);
            using (new WowHelper(_filePath))
            {
                /* Note:
                * For restore operation, we do not want to terminate the process or recalc hashes
                */
                using (var quarantineOperation = new QuarantineOperations(_filePath, null, _hashDetails, QuarantineOperationsFlags.None))
                {
                    // The row gives the ArchivePath that locates the archive, and its delete and
                    // restore ids are set at the end.
                    RemediationDBLib.Quarantine quarantine;
                    _db.GetQuarantine(_requestInfo.QuarantineId, out quarantine);

                    var overwrite = _flags.HasFlag(FileRestoreFlags.OverwriteIfExists);
                    FileMetadata metadataForRestore = GetFileMetadataForRestore(quarantine);
                    // Overwrite comes only from the OverwriteIfExists flag. The restore runs
                    // before any archive deletion, so if it throws, the archive is left in place.
                    quarantineOperation.RestoreFile(_filePath, metadataForRestore, overwrite);
                    TelemetryHelper.Instance.SetFileMetadata(metadataForRestore);

                    if (_flags.HasFlag(FileRestoreFlags.DeleteQuarantinedFile))
                    {
                        // ArchivePath is expanded through PathProvider, as in
                        // GetFileMetadataForRestore, before the archive file is deleted.
                        var archiveFullPath = PathProvider.QuarantineFullPath(quarantine.ArchivePath);
                        FileInfo info = new FileInfo(archiveFullPath);
                        info.Delete();
                        quarantine.DeleteId = _requestInfo.RequestId;
                    }

                    // RestoreId is set on every pass that gets here and DeleteId only when the
                    // archive was removed; UpdateDeleteAndRestoreIds is then called on the row.
                    quarantine.RestoreId = _requestInfo.RequestId;
                    quarantine.UpdateDeleteAndRestoreIds();
                }
            }
        }

        /// <summary>
        /// Reads the metadata saved inside the archive, using the password from settings, and
        /// adjusts what the restore will apply. Whether the entry was a file stream comes from the
        /// original QuarantineRequest row, not from the archive.
        /// </summary>
        private static FileMetadata GetFileMetadataForRestore(RemediationDBLib.Quarantine quarantine)
        {
            var quarantineRequest = new QuarantineRequest();
            quarantineRequest.GetRequestById(quarantine.RequestId);

            string fileName = PathProvider.QuarantineFullPath(quarantine.ArchivePath);
            FileMetadata metaData = ZipOperations.GetMetadata(fileName, SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password);

            if (quarantineRequest.IsFileStream)
            {
                // File streams get their attributes cleared, an administrator security descriptor,
                // and a path under FolderToRestoreFileStreams in place of their saved values.
                metaData.Attributes = 0;
                metaData.FileSecurity = FileSecurityConverter.MakeAdministratorFileSecurity();
                metaData.OriginalPath = Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, metaData.OriginalPath);
            }
            else
            {
                // Regular files get back the security rebuilt from the SDDL that was stored when
                // they were quarantined.
                metaData.FileSecurity = FileSecurityConverter.MakeFileSecurity(metaData.Sddl);
            }
            return metaData;
        }
    }
}
