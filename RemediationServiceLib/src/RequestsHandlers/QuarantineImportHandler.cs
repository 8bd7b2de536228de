/*
 * Imports a quarantine archive made elsewhere into this quarantine. The archive is checked and
 * unpacked with the configured password, the restore folder for imported files and the local
 * quarantine folder. The import only creates a quarantine request row and saves the file metadata
 * after unpacking succeeds. Because the request id doubles as the quarantine id, the new row and
 * its metadata are found under the same id.
 */
using System;
using System.IO;
using QuarantineOperationsLib;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;
using ValteTra.Helper.Log;

namespace RemediationServiceLib.RequestsHandlers
{
    /// <summary>
    /// Takes a quarantine archive made elsewhere into this quarantine, as a quarantine request of
    /// its own whose id is also the new quarantine id.
    /// </summary>
    class QuarantineImportHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(QuarantineImportHandler);

        private readonly string _archivePath;
        private readonly bool _changeOriginalPath;

        public QuarantineImportHandler(Int64 requestId, string archivePath, bool changeOriginalPath)
            : base(requestId, RequestType.Quarantine)
        {
            _archivePath = archivePath;
            _changeOriginalPath = changeOriginalPath;
            // Makes the new quarantine id equal to the request id.
            _requestInfo.QuarantineId = requestId;
        }

        /// <summary>
        /// Left empty because the quarantine row needs the original path, which is known only after
        /// the import in ExecuteOperation.
        /// </summary>
        protected override void AddRequestDetails()
        {
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for archive {0}", _archivePath);
            if (!File.Exists(_archivePath))
            {
                throw new FileNotFoundException(_archivePath);
            }

            var settings = SettingsPolicyProvider.Instance.SettingsPolicies;
            // Both folders get a trailing separator. The changeOriginalPath flag is passed through
            // to the import unchanged.
            FileMetadata metadata = QuarantineImport.Import(_archivePath, settings.Settings.Password,
                settings.EFRPolicy.RemediationPolicy.QuarantinePolicy.FolderToRestoreImportedFiles + Path.DirectorySeparatorChar,
                PathProvider.QuarantineFolder + Path.DirectorySeparatorChar, _changeOriginalPath);
            // A null result means the archive could not be imported; no database row has been
            // written at that point.
            if (metadata == null)
            {
                throw new InvalidDataException(string.Format("Could not import the archive {0}", _archivePath));
            }

            _db.AddRequest(new QuarantineRequest
            {
                RequestId = _requestInfo.RequestId,
                IncidentId = _requestInfo.IncidentId,
                FilePath = metadata.OriginalPath
            });
            // A QuarantineHandler of type Backup is built under this request's id only to save the
            // imported metadata. It is disposed of right after.
            using (var handler = new QuarantineHandler(metadata.OriginalPath, RemediationType.Backup, true, _requestInfo.IncidentId, _requestInfo.RequestId))
            {
                handler.SaveMetadata(metadata);
            }
        }
    }
}
