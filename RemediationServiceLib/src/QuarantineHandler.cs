using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Security.AccessControl;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationCommon.Misc;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using Telemetry;
using QuarantineOperationsLib;

namespace RemediationServiceLib
{
    /// <summary>
    /// Handles a quarantine request: backs the target up into the quarantine archive, records its
    /// metadata, and for any type other than Quarantine also terminates processes running from the
    /// path and deletes the file.
    /// </summary>
    sealed class QuarantineHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof (QuarantineHandler);
        
        private string           _filePath;
        private byte[]           _fileContent;
        private RemediationType  _remediationType;
        private readonly bool    _ignoreReputation;
        private bool             _isFileStream;
        private Int64 _unfinishedRequestId;
        /// <summary>
        /// Set only when resuming a request left in RebootRequired; it skips termination, backup and
        /// metadata so that only the delete step runs again.
        /// </summary>
        bool isDeleteAfterReboot;
        /// <summary>
        /// C'tor that is explicitly called when there is an unfinished request
        /// </summary>
        /// <param name="unfinishedRequestId">The unfinished request id to restart</param>
        public QuarantineHandler(Int64 unfinishedRequestId, TargetInfo targetInfo = null)
            : base(unfinishedRequestId, RequestType.Quarantine, targetInfo : targetInfo)
        {
            // A nonzero id makes ExecuteOperation reload path, incident and type from the database
            // before running, so zero must mean "new request".
            _unfinishedRequestId = unfinishedRequestId;
        }

        /// <summary>
        /// C'tor that is explicitly called (via the service)
        /// </summary>
        /// <param name="path">Path of file</param>
        /// <param name="type">Whether to delete after quarantine</param>
        /// <param name="ignoreReputation">Whether to manually terminate process and whether or not to allow access to file after quarantine</param>
        /// <param name="incidentId">DB incident Id</param>
        /// <param name="requestId">Request's ID</param>
        /// <param name="isFileStream">If the file is of type FileStream</param>
        /// <param name="targetInfo">Holds information on the file/process to quarantine</param>
        public QuarantineHandler(string path, RemediationType type, bool ignoreReputation, string incidentId, Int64 requestId, bool isFileStream = false, TargetInfo targetInfo = null)
            : base(requestId, RequestType.Quarantine, incidentId, targetInfo)
        {
            _ignoreReputation = ignoreReputation;
            _filePath = path;
            _requestInfo.QuarantineId = requestId;
            _remediationType = type;
            _isFileStream = isFileStream;
        }

        /// <summary>
        /// Content-based request: with file content set, the backup is taken from the bytes and
        /// hashes are not recalculated. It is a quarantine only: there is no file on disk to delete.
        /// </summary>
        public QuarantineHandler(string fileName, byte[] fileContent, 
            string incidentId, Int64 requestId, bool isFileStream = false, TargetInfo targetInfo = null)
            : base(requestId, RequestType.Quarantine, incidentId, targetInfo)
        {
            _fileContent = fileContent;
            _requestInfo.QuarantineId = requestId;
            _filePath = fileName;
            _remediationType = RemediationType.Quarantine;
            _isFileStream = isFileStream;
        }

        protected override void AddRequestDetails()
        {
            QuarantineRequest quarantineRequestData = new QuarantineRequest
            {
                RequestId = _requestInfo.RequestId,
                IncidentId = _requestInfo.IncidentId,
                FilePath = _filePath,
                IsFileStream = _isFileStream
            };

            _db.AddRequest(quarantineRequestData);
        }

        protected override void ExecuteOperation()
        {
            // Must run before anything uses _filePath, because a resumed request only gets its
            // path here.
            if (_unfinishedRequestId != 0)
            {
                HandleUnfinishedRequest();
            }

            _source.InfoFormat("ExecuteOperation called for file {0}", _filePath);
            // Kept around the whole operation so every file access under the path, including the
            // delete, happens inside the same WowHelper scope.
            using (new WowHelper(_filePath))
            {
                // For restore operation (file content), we do not want to terminate the process or recalc hashes
                var flags = _fileContent != null ? QuarantineOperationsFlags.None : QuarantineOperationsFlags.RecalcHashes;
                using (var quarantineOperation = new QuarantineOperations(_filePath, _fileContent, _hashDetails, flags))
                {
                    if (!isDeleteAfterReboot)
                    {
                        FileMetadata metaData = null;
                        ClientIdentifier client = RequestIdHelper.GetClientFromRequestId(_requestInfo.RequestId);

                        // Runs before termination and backup, so a reputation failure stops the
                        // request before any process is killed or file touched.
                        quarantineOperation.CheckFalsePositives(_ignoreReputation);
                        if (_remediationType != RemediationType.Quarantine)
                        {
                            // Processes are terminated before the backup and delete, so a running
                            // image does not keep the file in use.
                            TerminateProcessIfNeeded();
                        }

                        if (_fileContent != null)
                        {
                            metaData = quarantineOperation.BackupFileStream(client);
                        }
                        else
                        {
                            metaData = quarantineOperation.BackupFile(client);
                        }

                        // Metadata goes to telemetry before it is saved, so a failure in
                        // SaveMetadata still leaves it on the telemetry record.
                        TelemetryHelper.Instance.SetFileMetadata(metaData);

                        SaveMetadata(metaData);
                    }

                    // Runs even on the resumed-after-reboot path, where the backup was already
                    // done by the first attempt.
                    if (_remediationType != RemediationType.Quarantine)
                    {
                        quarantineOperation.DeleteFile();
                    }
                }
            }
        }

        private void HandleUnfinishedRequest()
        {
            RemediationDBLib.Request request;
            _db.GetRequest(_unfinishedRequestId, out request);

            QuarantineRequest quarantineRequest = new QuarantineRequest();
            quarantineRequest.GetRequestById(_unfinishedRequestId);

            // A resumed request reuses its own id as the quarantine id, matching the new-request
            // constructors, which also set QuarantineId to the request id.
            _requestInfo.QuarantineId = _requestInfo.RequestId;
            _requestInfo.IncidentId = quarantineRequest.IncidentId;
            // Falls back to the path stored with the quarantine record when the request row has no
            // path.
            _filePath = quarantineRequest.FilePath ??
                        RequestHandlerHelper.GetOriginalFilePath(_db, _requestInfo.QuarantineId);
            _isFileStream = RequestHandlerHelper.GetIsFileStream(_db, _requestInfo.QuarantineId);
            // Resumed requests are always treated as Delete, whatever type they had originally, so
            // the delete step runs again.
            _remediationType = RemediationType.Delete;

            // After a reboot, a pending delete counts as done only if the file is gone. Otherwise
            // the request is marked Failed.
            if (request.Status ==RequestStatus.RebootRequired)
            {
                isDeleteAfterReboot = true;
                using (new WowHelper(_filePath))
                {
                    // Checked inside WowHelper so the existence test uses the same path view as
                    // the original delete.
                    request.Status = File.Exists(_filePath) ? RequestStatus.Failure : RequestStatus.Success;
                }
            }
            _requestInfo.Status = request.Status;
        }

        /// <summary>
        /// Archive size is read from the archive file on disk, so the backup must have written it
        /// already. Attributes default to 0 because content-based backups carry none.
        /// </summary>
        public RemediationDBLib.Quarantine MetadataToQuarantine(FileMetadata metadata)
        {
            FileSecurityInfo fileSecurityInfo = FileSecurityConverter.ToFileSecurityInfo(metadata.Sddl);
            FileInfo info = new FileInfo(metadata.QuarantinePath);
            UInt64 quarantineFileSize = (UInt64)info.Length;

            return new RemediationDBLib.Quarantine
            {
                RequestId = _requestInfo.RequestId,
                ArchivePath = metadata.QuarantinePath,
                Size = (UInt64)metadata.OriginalFileSize,
                ArchiveSize = quarantineFileSize,
                Attributes = metadata.Attributes ?? 0,//quarantine can be called by fileContent 
                MD5 = metadata.MD5HashString.HexStringToByteArray(),
                LastModificationTime = (DateTime)metadata.LastModificationTime,
                ClientID = metadata.ClientId,
                MachineName = metadata.MachineName
            };
        }

        public void SaveMetadata(FileMetadata metadata)
        {
            RemediationDBLib.Quarantine quarantine = MetadataToQuarantine(metadata);
            _db.AddRequest(quarantine);
        }

        /// <summary>
        /// Terminate all the processes from the same path
        /// </summary>
        private void TerminateProcessIfNeeded()
        {
            var processes = ProcessHelper.GetProcessByPath(_filePath);

            try
            {
                // The helper may update _hashDetails, which is passed by ref and later used by
                // other steps of the request.
                RequestHandlerHelper.TerminateProcessHelper(processes, _ignoreReputation, ref _hashDetails);
            }
            finally
            {
                //Add them to DB - even if they are not terminated (somewhat false positive)
                AddProcessTerminationRequestDetails(processes);
            }
        }

        /// <summary>
        /// Each record uses this handler's file path and the process's own start time in UTC
        /// milliseconds, for example a process started at 1970-01-01 00:00:01 UTC is stored as
        /// 1000.
        /// </summary>
        private void AddProcessTerminationRequestDetails(IEnumerable<Process> processes)
        {
            var processTerminationRequests = new ProcessTerminationRequests();
            foreach (var proc in processes)
            {
                var procTerminationRequestData = new ProcessTerminationRequests.ProcessTerminationRequest
                {
                    RequestId = _requestInfo.RequestId,
                    Pid = proc.Id,
                    Path = this._filePath,
                    CreationTime = proc.StartTime.ToUnixTimeInMilliseconds(isUtc: true),
                    IgnoreReputation = _ignoreReputation
                };

                processTerminationRequests.ProcTerminationRequests.Add(procTerminationRequestData);
            }

            _db.AddRequest(processTerminationRequests);
        }
    }
}
