using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;

namespace RemediationServiceLib
{
    /// <summary>
    /// Terminates processes picked either by pid or by the path of their image. The creation time
    /// is passed so the helper can match the intended process instance.
    /// </summary>
    sealed class TerminateProcessHandler : RequestHandlerBase
    {
        private readonly bool _ignoreReputation;
        private static readonly Type _source = typeof(TerminateProcessHandler);
        private readonly Int64 _creationTime;
        private readonly IEnumerable<Process> _processes;

        /// <summary>
        /// C'tor that is called explicitly when there is an unfinished request
        /// </summary>
        /// <param name="processId">Id of the process to terminate</param>
        /// <param name="ignoreReputation">When <code>true</code>, will not check the process path against the white list and signature</param>
        /// <param name="incidentId">DB incident Id</param>
        /// <param name="requestId">the un-finished request id to restart</param>
        /// <param name="creationTime">A timestamp of the process's creation since 1970 in milliseconds</param>
        public TerminateProcessHandler(int processId, Int64 creationTime, bool ignoreReputation,
                                                string incidentId, Int64 requestId)
                : base(requestId, RequestType.Terminate)
        {
            _ignoreReputation = ignoreReputation;
            _requestInfo.IncidentId = incidentId;
            _creationTime = creationTime;
            // The process is looked up when the handler is built. If it has already exited, the
            // list is empty and execution reports ProcessNotExists.
            var process = ProcessHelper.GetProcessById(processId);
            _processes = process == null ? Enumerable.Empty<Process>() : new[] {process};
        }
        
        /// <summary>
        /// C'tor that is explicitly called (via the service)
        /// </summary>
        /// <param name="path">Path of file behind process</param>
        /// <param name="ignoreReputation">When <code>true</code>, will kill the process even if it's a white-listed or signed process</param>
        /// <param name="incidentId">DB incident Id</param>
        /// <param name="requestId">the un-finished request id to restart</param>
        /// <param name="creationTime">A timestamp of the process's creation since 1970 in milliseconds</param>
        public TerminateProcessHandler(string path, Int64 creationTime, bool ignoreReputation,
                                       string incidentId, Int64 requestId, TargetInfo targetInfo = null)
            : base(requestId, RequestType.Terminate, incidentId, targetInfo)
        {
            _ignoreReputation = ignoreReputation;
            _requestInfo.IncidentId = incidentId;
            _creationTime = creationTime;
            // All processes currently running from the path are captured now, not when the request
            // executes.
            _processes = ProcessHelper.GetProcessByPath(path);
        }

        protected override void AddRequestDetails()
        {
            var processTerminationRequests = new ProcessTerminationRequests();
            string appPath;
            foreach (var proc in _processes)
            {
                // The return value is ignored, so the path recorded for a process whose path
                // cannot be read is whatever appPath was set to.
                ProcessHelper.TryGetFullPath(proc, out appPath);
                var procTerminationRequestData = new ProcessTerminationRequests.ProcessTerminationRequest
                {
                    RequestId = _requestInfo.RequestId,
                    Pid = proc.Id,
                    Path = appPath,
                    CreationTime = _creationTime,
                    IgnoreReputation = _ignoreReputation
                };

                processTerminationRequests.ProcTerminationRequests.Add(procTerminationRequestData);
            }

            _db.AddRequest(processTerminationRequests);
        }

        protected override void ExecuteOperation()
        {
            _source.InfoFormat("ExecuteOperation called for {0} process", _processes.Count());

            // Process info goes to telemetry before the empty check, so the not-found outcome
            // still carries it.
            TelemetryHelper.Instance.SetProcessInfo(_processes, _creationTime);
            if (_processes.Count() == 0)
            {
                throw new ProcessNotFoundException("No process to terminate");
            }

            // A false result is reported as not found, because no process matched the given
            // creation time.
            if (!RequestHandlerHelper.TerminateProcessHelper(_processes, _ignoreReputation, ref _hashDetails, _creationTime))
            {
                throw new ProcessNotFoundException("No process found with given creation time");
            }
        }
    }
}
