/*
 * A process-wide singleton that accumulates one Activity telemetry record through its setters and
 * sends it on Post. Request info, file or process details and exception text each land in a fixed
 * string field. A Failure status both retypes the record as ExceptionV2 and forces it to be sent.
 * Data is never reset and the class has no locking, so fields set for one request stay until
 * overwritten, and concurrent callers share the same record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Telemetry;
using ValteTra.Helper;
using ValteTra.Core;
using ValteTra.Helper.Log;
using RemediationCommon.Entities;
using RemediationCommon.Misc;
using RemediationServiceContractLib;

namespace RemediationCommon.Helper
{
    public class TelemetryHelper
    {
        private static readonly TelemetryHelper _instance = new TelemetryHelper();

        private RequestStatus _status;
        private bool? _verboseTelemetryEnabled;
        private Type _source = typeof(TelemetryHelper);

        private TelemetryHelper()
        {
            Data = new TelemetryData(TelemetryStatistics.Activity);
        }

        public TelemetryData Data { get; private set; }

        public static TelemetryHelper Instance
        {
            get { return _instance; }
        }

        public bool IsVerboseTelemetryEnabled
        {
            get
            {
                // The registry is read once on first use and cached for the life of the process,
                // so later registry changes are not seen.
                if (!_verboseTelemetryEnabled.HasValue)
                {
                    _verboseTelemetryEnabled = RegistryHelper.VerboseModeEnabled();
                }

                return _verboseTelemetryEnabled.Value;
            }
        }

        private void SetType(Enum value)
        {
            Data.type = value;
        }

        private void SetException(Exception e, string comment)
        {
            Data.strField8 = new JException(e, comment).ToString();
        }

        private void SetRequestStatus(RequestStatus status)
        {
            _status = status;

            // Only Failure changes the type; a later non-failure status leaves ExceptionV2 in
            // place.
            if(status == RequestStatus.Failure)
            {
                SetType(TelemetryStability.ExceptionV2);
            }
        }

        public void SetRequestInfo(RequestInfo requestInfo, RequestType type)
        {
            _status = requestInfo.Status;
            string serializedRequest;
            // A request that fails to serialize leaves strField9 as it was, possibly holding an
            // earlier request.
            if(JsonHelper.TrySerialize(requestInfo, out serializedRequest, false))
            {
                Data.strField9 = serializedRequest;
            }
            Data.strField10 = type.ToString();
        }

        public void SetFileMetadata(FileMetadata fileMetadata)
        {
            string serializedMetadata;
            if(JsonHelper.TrySerialize(fileMetadata, out serializedMetadata, false))
            {
                // strField6 is shared with SetProcessInfo, so whichever of the two runs last is
                // what gets posted.
                Data.strField6 = serializedMetadata;
            }
        }

        public void SetFileInfo(string path, string md5 = null, string sha1 = null)
        {                        
            FileMetadata fileMetadata = new FileMetadata();
            fileMetadata.OriginalPath = path;
            fileMetadata.MD5HashString = md5;
            fileMetadata.SHAHashString = sha1;
            SetFileMetadata(fileMetadata);
        }

        public void SetProcessInfo(IEnumerable<Process> processes, long creationTime)
        {
            List<ProcessMetadata> metadata = new List<ProcessMetadata>();            

            foreach (Process process in processes)
            {
                string processPath;
                // The return value is ignored, so whatever processPath holds after a failed lookup
                // is recorded. Every entry gets the same creationTime.
                ProcessHelper.TryGetFullPath(process, out processPath);
                ProcessMetadata data = new ProcessMetadata(process.Id, processPath, creationTime);
                metadata.Add(data);
            }

            string serialized;
            if(JsonHelper.TrySerialize(metadata, out serialized, false))
            {
                Data.strField6 = serialized;
            }
        }

        public void SetRequestStatusException(RequestStatus status, Exception e = null, string comment = null)
        {
            // The exception text is written before the status, so it is recorded even when the
            // status is not Failure.
            SetException(e, comment);
            SetRequestStatus(status);
        }

        public void Post()
        { 
            CallbackLogManager.Instance.DebugFormat(_source, "IsVerboseTelemetryEnabled:{0} ,Status:{1}", IsVerboseTelemetryEnabled, _status);
            
            if (IsVerboseTelemetryEnabled || _status == RequestStatus.Failure)
            {
                // The call is not awaited, so Post does not wait for the send to finish.
                EPTelemetry.Instance.PostTelemetryAsync(Data);
            }
        }
    }
}
