/*
 * Handles a request to delete one quarantined file. It records a deletion row linking the request
 * to the quarantine id, loads that quarantine's row, deletes its archive from the quarantine
 * folder, and then stamps the row's DeleteId with this request's id.
 */
using System;
using System.IO;
using RemediationCommon;
using RemediationDBLib;
using RemediationServiceContractLib;
using ValteTra.Helper.Log;

namespace RemediationServiceLib.RequestsHandlers
{
    /// <summary>
    /// Deletes the archive of one quarantined file and marks its row as deleted by this request.
    /// </summary>
    class DeleteQuarantinedFileHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(DeleteQuarantinedFileHandler);

        protected Int64 _quarantineId;

        /// <summary>
        /// The request type defaults to DeleteQuarantinedFile, so a derived handler can reuse this
        /// logic under another type.
        /// </summary>
        public DeleteQuarantinedFileHandler(Int64 requestId, Int64 quarantineId, RequestType type = RequestType.DeleteQuarantinedFile)
            : base(requestId, type)
        {
            _quarantineId = quarantineId;
            _requestInfo.QuarantineId = quarantineId;
        }

        protected override void AddRequestDetails()
        {
            _db.AddRequest(new QuarantinedFileDeletionRequest
            {
                RequestId = _requestInfo.RequestId,
                QuarantineId = _quarantineId
            });
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for quarantine id {0}", _quarantineId);
            RemediationDBLib.Quarantine quarantine;
            _db.GetQuarantine(_quarantineId, out quarantine);

            // The archive is removed before the row is marked. If the delete throws, DeleteId
            // stays unset. File.Delete does not fail for a missing file, so in that case the row
            // is still marked.
            File.Delete(PathProvider.QuarantineFullPath(quarantine.ArchivePath));

            quarantine.DeleteId = _requestInfo.RequestId;
            quarantine.UpdateDeleteAndRestoreIds();
        }
    }
}
