/*
 * Base for remediation request handlers: it records a request in the database, runs the subclass's
 * operation, turns the outcome into a status and reports it. A subclass supplies
 * AddRequestDetails, which stores its own detail row, and ExecuteOperation, which does the work
 * and signals any result other than success by throwing a typed exception. ProcessIncomingRequest
 * adds the generic request row, then the details, then calls ProcessRequest, which is public and
 * can also be called without those first two steps. ProcessRequest maps each exception type to a
 * RequestStatus, posts telemetry, writes the status to the database and notifies the client. Each
 * handler owns its RemediationDB connection and releases it on Dispose.
 */
using System;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationCommon.Misc;
using RemediationDBLib;
using RemediationServiceContractLib;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using Telemetry;

namespace RemediationServiceLib 
{
    internal abstract class RequestHandlerBase : IDisposable
    {
        private bool _disposed;
        private readonly RequestType _requestType;
        private static readonly Type _source = typeof (RequestHandlerBase);

        protected RequestInfo _requestInfo;
        protected readonly RemediationDB _db;
        /// <summary>
        /// Seeded from the target's MD5 and SHA1 when targetInfo is given, otherwise both are null;
        /// subclasses pass it by ref to helpers, so it may change during execution.
        /// </summary>
        protected HashDetails _hashDetails;

        public RequestHandlerBase(Int64 requestId, RequestType type, string incidentID = null, 
            TargetInfo targetInfo = null)
        {
            _requestType = type;

            _hashDetails = new HashDetails
            {
                Md5 = targetInfo != null ? targetInfo.fileMD5 : null,
                Sha1 = targetInfo != null ? targetInfo.fileSha1 : null,
            };

            // Every request starts as Pending, and the client id is derived from the request id by
            // RequestIdHelper rather than passed in.
            _requestInfo = new RequestInfo
            {
                RequestId = requestId,
                Status = RequestStatus.Pending,
                ClientId = RequestIdHelper.GetClientFromRequestId(requestId),
                IncidentId = incidentID,
            };
            // Each handler opens its own database connection, and only Dispose() releases it; the
            // finalizer does not.
            _db =  new RemediationDB();
        }
        
        /// <summary>
        /// The finalizer passes false so that managed members such as _db are not touched, since
        /// they may already have been finalized.
        /// </summary>
        ~RequestHandlerBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// The _disposed flag makes repeated calls harmless: a second Dispose returns without
        /// disposing _db again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _db.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// An exception from storing the request or its details, or one rethrown by ProcessRequest
        /// such as ServiceShutdownException, only sets Failure in memory here; on that path no
        /// status is written to the database and no client is notified.
        /// </summary>
        public void ProcessIncomingRequest()
        {
            // P1 remediation flow.
            try
            {
                // Add the request to the request table before handle it.
                var request = new RemediationDBLib.Request
                {
                    Id = _requestInfo.RequestId,
                    Type = _requestType,
                    Status = RequestStatus.Pending,
                    DateTime = DateTime.UtcNow,
                    IncidentId = _requestInfo.IncidentId,
                    ClientID = _requestInfo.ClientId
                };

                // The generic row is stored first, as Pending, and AddRequestDetails then adds the
                // type-specific row for the same id.
                _db.AddRequest(request);
                AddRequestDetails();
                ProcessRequest();
            }
            catch (Exception ex)
            {
                _source.Error("ProcessIncomingRequest failed", ex, TelemetryStability.Exception);
                _requestInfo.Status = RequestStatus.Failure;
                _requestInfo.ErrorMessage = ex.Message;
            }
        }

        public void ProcessRequest()
        {
            _source.InfoFormat("[{0}] Start to process request ({1})", _requestInfo.RequestId, _requestType);
            try
            {
                // Reaching the next line means the operation threw nothing; every other outcome
                // arrives as one of the exceptions caught below.
                ExecuteOperationWithRetries();
                _requestInfo.Status = RequestStatus.Success;
            }
            catch (RebootRequiredException ex)
            {
                // RebootRequired is saved as a status rather than a failure; QuarantineHandler
                // checks for it when it resumes an unfinished request, and then reruns only the
                // delete step.
                _requestInfo.Status = RequestStatus.RebootRequired;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "Reboot Required";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // Also reached when the impersonated retry in ExecuteOperationWithRetries throws
                // FileNotFoundException again.
                _requestInfo.Status = RequestStatus.FileNotExist;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "File Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (ProcessNotFoundException ex)
            {
                _requestInfo.Status = RequestStatus.ProcessNotExists;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "Process Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (FalsePositiveTerminationException ex)
            {
                _requestInfo.Status = RequestStatus.FalsePositive;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "False Positive termination";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Warn(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (FalsePositiveDeletionException ex)
            {
                _requestInfo.Status = RequestStatus.FalsePositive;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "False Positive deletion";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Warn(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (PartialFailureException ex)
            {
                _requestInfo.Status = RequestStatus.PartialFailure;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "Partial Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (ProcessTerminationFailureException ex)
            {
                _requestInfo.Status = RequestStatus.FailedToTerminateProcess;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "Process Termination Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (ServiceShutdownException ex)
            {
                // Shutdown rethrows without setting a status: the finally block still posts
                // telemetry, but the database update and ClientCallback.Notify below are skipped,
                // so the stored row keeps its earlier status.
                string textAddition = "Service Shutdown";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);                
                throw;
            }
            catch (RequestIDNotFoundException ex)
            {
                // A request id that cannot be found is reported to the client as FileNotExist, the
                // same status as a missing file, and is logged only at Info level.
                _requestInfo.Status = RequestStatus.FileNotExist;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "Request ID not found";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);
                _source.Info(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            catch (Exception ex)
            {
                // Catch-all for any exception type not mapped above; C# requires it to come after
                // the more specific catches.
                _requestInfo.Status = RequestStatus.Failure;
                _requestInfo.ErrorMessage = ex.Message;
                string textAddition = "General Exception";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, ex, textAddition);

                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, textAddition), ex);
            }
            finally
            {
                // Runs for every outcome, including shutdown; the received time is decoded from
                // the request id rather than measured here.
                _requestInfo.ReceivedTime = RequestIdHelper.GetTimeFromRequestId(_requestInfo.RequestId);
                _requestInfo.CompletedTime = DateTime.UtcNow;
                TelemetryHelper.Instance.SetRequestInfo(_requestInfo, _requestType);
                TelemetryHelper.Instance.Post();
            }

            try
            {
                // Persists the final status of every caught outcome; QuarantineHandler's resume
                // path reads this status back through GetRequest.
                _db.UpdateRequestStatusAndSubmit(_requestInfo);
            }
            catch (Exception ex)
            {
                // If the write fails, the client is still notified, but with Failure and the
                // database error instead of the operation's own status; for example, a successful
                // quarantine whose update throws is reported as Failure.
                _requestInfo.Status = RequestStatus.Failure;
                _requestInfo.ErrorMessage = ex.Message;  
                _source.Error(string.Format("[{0}:{1}] update DB failed", _requestInfo.RequestId, _requestType), ex, TelemetryStability.Exception);
            }

            _source.InfoFormat("[{0}] Finish to process request ({1}) - the status is: {2}", _requestInfo.RequestId, _requestType, _requestInfo.Status);
            ClientCallback.Notify(_requestInfo);
        
        }

        /// <summary>
        /// Runs ExecuteOperation once and, on FileNotFoundException, exactly once more inside an
        /// ImpersonatorHelper scope. The retry reruns the whole operation, so any steps done before
        /// the exception run again. Any other exception, or a second FileNotFoundException,
        /// propagates to ProcessRequest.
        /// </summary>
        private void ExecuteOperationWithRetries()
        {
            Action action = () => ExecuteOperation();
            try
            {
                action();
            }
            catch (System.IO.FileNotFoundException ex)
            {
                _source.ErrorFormat("Unable to find the file during quarantine operation - Retry to execute by impersonating the current logged-in user - Exception={0}", ex.ToString());
                using (new ValteTra.Helper.ImpersonatorHelper())
                {
                    action();
                }
            }
        }

        protected abstract void ExecuteOperation();

        protected abstract void AddRequestDetails();
    }
}
