/*
 * Exposes the remediation contract over WCF and serves it in two ways. Remediation calls hand a
 * factory for their request handler to Run, which builds and processes the handler on a worker
 * task and logs any failure, so the caller gets no result or error. The archive import is the one
 * exception: it runs on the calling thread. The query methods read the database directly, and the
 * by-id lookups go through TryRead, so an id with no rows yields null or an empty array instead of
 * a fault.
 */
using System;
using System.Data.Linq;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using RemediationServiceLib.RequestsHandlers;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace RemediationServiceLib
{
    /// <summary>
    /// The service behind the contract: remediation operations run their request handler off the
    /// calling thread (the import runs on it), and the queries read the database.
    /// </summary>
    // PerCall: under Mono the first messages of a new session, dispatched at once, race to make
    // and open its instance context, and one of them is lost. The service keeps no session state.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class RemediationService : IRemediationService
    {
        /// <summary>
        /// Source type that the Error and InfoFormat log calls below are tagged with.
        /// </summary>
        private static readonly Type _source = typeof(RemediationService);

        public void Subscribe()
        {
            // Registers the calling client's callback channel. OperationContext.Current exists
            // only inside a service operation, so this works only when called as a contract
            // method.
            ClientCallback.Subscribe(OperationContext.Current.GetCallbackChannel<IRemediationClientCallback>());
        }

        public void RemediateFile(long requestId, string path, RemediationType type, string incident_id, bool ignoreReputation = false, TargetInfo targetInfo = null)
        {
            // The handler is built inside the factory passed to Run. Its constructor therefore
            // runs on the worker task, and an exception it throws is logged like a processing
            // failure.
            Run(() => new QuarantineHandler(path, type, ignoreReputation, incident_id, requestId, false, targetInfo));
        }

        public void RemediateFileStream(long requestId, string fileName, byte[] fileContent, string incident_id, TargetInfo targetInfo = null)
        {
            // Takes the file's bytes rather than a path, and passes true in the argument where
            // RemediateFile passes false.
            Run(() => new QuarantineHandler(fileName, fileContent, incident_id, requestId, true, targetInfo));
        }

        public void TerminateProcess(int pid, long creationTime, long requestId, string incident_id, bool ignoreReputation = false)
        {
            Run(() => new TerminateProcessHandler(pid, creationTime, ignoreReputation, incident_id, requestId));
        }

        public void TerminateProcessByPath(string executable, long creationTime, long requestId, string incident_id, bool ignoreReputation = false, TargetInfo targetInfo = null)
        {
            Run(() => new TerminateProcessHandler(executable, creationTime, ignoreReputation, incident_id, requestId, targetInfo));
        }

        public void QuarantineImport(long requestId, string archivePath, bool changeOriginalPath = true)
        {
            // Not passed to Run, so the import finishes before the call returns, and any exception
            // reaches the caller instead of being logged.
            using (var handler = new QuarantineImportHandler(requestId, archivePath, changeOriginalPath))
            {
                handler.ProcessIncomingRequest();
            }
        }

        public void RestoreFileFromQuarantine(long quarantineId, long requestId, string pathToRestore, FileRestoreFlags flags)
        {
            Run(() => new RestoreHandler(requestId, quarantineId, pathToRestore, flags));
        }

        public void DeleteQuarantinedFileById(long quarantineId, long requestId)
        {
            Run(() => new DeleteQuarantinedFileHandler(requestId, quarantineId));
        }

        public void DeleteAllQuarantinedFiles(long id)
        {
            Run(() => new DeleteAllQuarantineFilesHandler(id));
        }

        /// <summary>
        /// Builds and runs the handler on a worker thread, so that the one-way call returns at once.
        /// </summary>
        private static void Run(Func<RequestHandlerBase> createHandler)
        {
            // The task is never awaited. Without the catch below, a failure would go unobserved
            // and no log entry would be written.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Disposes of the handler whether processing succeeds or throws.
                    using (var handler = createHandler())
                    {
                        handler.ProcessIncomingRequest();
                    }
                }
                catch (Exception ex)
                {
                    _source.Error("The request could not be handled", ex);
                }
            });
        }

        public void GetRequestsList(out long[] ids)
        {
            ids = RemediationDB.GetRequestsList();
        }

        public void GetQuarantineList(out long[] ids)
        {
            ids = RemediationDB.GetQuarantineList();
        }

        public void GetQuarantineListByIncidentId(string incidentId, out long[] ids)
        {
            ids = RemediationDB.GetQuarantineListByIncidentId(incidentId);
        }

        public void GetNumberOfNotDeletedQuarantineFiles(out long ids)
        {
            ids = RemediationDB.GetNumberOfNotDeletedQuarantineFiles();
        }

        public void GetQuarantineListByPath(string path, out long[] ids)
        {
            ids = RemediationDB.GetQuarantineListByPath(path);
        }

        public void GetQuarantineListByMD5(string md5, out long[] ids)
        {
            // The MD5 arrives as a hex string and is turned into bytes, wrapped in a Binary for
            // the query.
            ids = RemediationDB.GetQuarantineListByMD5(new Binary(md5.HexStringToByteArray()));
        }

        public void GetProcessTerminationsByIncidentId(string incidentId, out long[] ids)
        {
            ids = RemediationDB.GetProcessTerminations(incidentId);
        }

        public void GetListFromDBByIncidentIDClientIDAndType(string incidentId, ClientIdentifier clientID, RequestType type, out long[] ids)
        {
            ids = RemediationDB.GetListByClientIncidentAndType(incidentId, clientID, type);
        }

        public void GetRequestById(long requestId, out RemediationServiceContractLib.Request request)
        {
            // Set first so the out parameter is null when the row cannot be read.
            request = null;
            var row = new RemediationDBLib.Request();
            if (TryRead(() => row.GetRequestById(requestId)))
            {
                request = new RemediationServiceContractLib.Request
                {
                    Id = row.Id,
                    ClientID = row.ClientID,
                    IncidentID = row.IncidentId,
                    Type = row.Type,
                    Status = row.Status,
                    DateTime = row.DateTime,
                    ReceivedTime = row.ReceivedTime,
                    CompletedTime = row.CompletedTime
                };
            }
        }

        public void GetQuarantineById(long id, out RemediationServiceContractLib.Quarantine quarantine)
        {
            quarantine = null;
            var row = new RemediationDBLib.Quarantine();
            // The quarantine row is looked up with the quarantine id passed in. The contract's Id
            // is then taken from the row's RequestId.
            if (TryRead(() => row.GetRequestById(id)))
            {
                string originalPath = null;
                // The original path comes from the quarantine request with the same id and is read
                // separately. If that read fails, OriginalPath stays null but the rest of the
                // record is still returned.
                TryRead(() => originalPath = RequestHandlerHelper.GetOriginalFilePath(null, id));
                quarantine = new RemediationServiceContractLib.Quarantine
                {
                    Id = row.RequestId,
                    ClientId = row.ClientID,
                    DateTime = row.DateTime,
                    OriginalPath = originalPath,
                    ArchivePath = row.ArchivePath,
                    ArchiveSize = row.ArchiveSize,
                    MD5 = row.MD5.ToArray(),
                    Size = row.Size,
                    Attributes = row.Attributes,
                    LastModificationTime = row.LastModificationTime,
                    IncidentId = row.IncidentId,
                    RestoreId = row.RestoreId,
                    DeleteId = row.DeleteId
                };
            }
        }

        public void GetProcessTerminationById(long id, out TerminatedProcess[] processes)
        {
            var rows = new ProcessTerminationRequests();
            // Each process row becomes one entry, and all of them share the parent's client and
            // incident ids. An unreadable id gives an empty array rather than null.
            processes = TryRead(() => rows.GetRequestById(id))
                ? rows.ProcTerminationRequests.Select(p => new TerminatedProcess
                {
                    Id = p.RequestId,
                    ClientId = rows.ClientID,
                    IncidentId = rows.IncidentId,
                    ProcessId = p.Pid,
                    Path = p.Path,
                    CreationTime = p.CreationTime
                }).ToArray()
                : new TerminatedProcess[0];
        }

        /// <summary>
        /// False when the rows are not there: an unknown id gets an empty answer.
        /// </summary>
        private static bool TryRead(Action read)
        {
            // Any exception counts as "not found" and is logged at info level only, so read errors
            // of any kind surface to callers as missing data.
            try
            {
                read();
                return true;
            }
            catch (Exception ex)
            {
                _source.InfoFormat("Not found: {0}", ex.Message);
                return false;
            }
        }
    }
}
