/*
 * Deletes every quarantine entry not yet marked deleted by running the base class's
 * ExecuteOperation once per id, then turns the per-id failures into one overall result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteTra.Helper.Log;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationServiceLib.RequestsHandlers
{
    class DeleteAllQuarantineFilesHandler : DeleteQuarantinedFileHandler
    {
        private static readonly Type _source = typeof(DeleteQuarantinedFileHandler);

        /// <summary>
        /// Zero is passed only to satisfy the base constructor; ExecuteOperation assigns each real
        /// id before it is used.
        /// </summary>
        private const Int64 UNDEFINED_QUARANTINE_ID = 0;

        public DeleteAllQuarantineFilesHandler(Int64 requestId)
            : base(requestId, UNDEFINED_QUARANTINE_ID, RequestType.DeleteAllQuarantineFiles)
        {}

        /// <summary>
        /// No detail row is stored, so the generic request row written by RequestHandlerBase is the
        /// only record of this request.
        /// </summary>
        protected override void AddRequestDetails()
        {}

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for id {0}", _requestInfo.RequestId);

            Int64[] quarantineIds = RemediationDB.GetNotDeletedQuarantineList();
            var failedQuarantinedIds = new List<Int64>();

            foreach (var quarantineId in quarantineIds)
            {
                // The base operation reads _quarantineId, so it must be set before each call; a
                // failure is logged and the loop goes on, so one bad id does not stop the rest.
                // With ids 4, 7 and 9 where only 7 fails, the result is PartialFailure.
                _quarantineId = quarantineId;
                try
                {
                    base.ExecuteOperation();
                }
                catch (Exception e)
                {
                    _source.InfoFormat("Failed deleting quarantine {0} : {1}", _quarantineId, e.ToString());
                    failedQuarantinedIds.Add(quarantineId);
                }
            }

            // Throws Failure only if every id failed, and PartialFailure if some did. An empty
            // list throws nothing and completes successfully.
            if (failedQuarantinedIds.Count != 0)
            {
                if (quarantineIds.Count() == failedQuarantinedIds.Count)
                {
                    // This plain Exception has no catch of its own in ProcessRequest, so it is
                    // reported through the general Failure branch.
                    throw new Exception("Failure deleting all quarantined files");
                }
                throw new PartialFailureException("Failed to delete some quarantined files");
            }
        }
    }
}
