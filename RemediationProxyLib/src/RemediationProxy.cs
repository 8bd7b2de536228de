using EPNetAssemblyResolver;
using RemediationCommon.Helper;
using RemediationServiceContractLib;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Security.Principal;
using System.IO;
using System.Threading;
using System.Dynamic;
using System.Linq;

namespace RemediationProxyLib
{
    /// <summary>
    /// Log method called with following message
    /// </summary>
    /// <param name="message">Log message</param>
    public delegate void LogCallback(string message);
    /// <summary>
    /// Callback method for getting results from service
    /// </summary>
    /// <param name="requestInfo">Response from service</param>
    public delegate void RemediationCallback(RequestInfo requestInfo);

    /// <summary>
    /// Main Remediation proxy library class
    /// </summary>
    public class RemediationProxy : IDisposable
    {
        public const string InstallDirRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel\Endpoint Security\Remediation";
        public const string InstallDirRegistryName = @"InstallDir";

        static private LogCallback logCallback_ = null;
        static private RequestIdHelper requestIdHelper_ = null;
        static private RemediationCallback defaultCallback_ = null;

        /// <summary>
        /// Shared by all proxy instances; maps a request id to the callback for its notifications,
        /// and is also the lock for its own access.
        /// </summary>
        static private IDictionary<long, RemediationCallback> pendingAsyncRequests_ = new Dictionary<long, RemediationCallback>();
        private ChannelWrapper channel_;


        /// <summary>
        /// Notifications are handled on WCF threads concurrently and not marshalled to the UI
        /// context, so callbacks must be thread safe.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class ServiceNotifications : IRemediationClientCallback
        {
            public void Notify(RequestInfo requestInfo)
            {
                OnNotify(requestInfo);
            }

            private void OnNotify(RequestInfo requestInfo)
            {
                if (null == requestInfo)
                {
                    Log("Got null object in the callback function");
                    return;
                }

                Log(String.Format("Got Notification: [{0}] (of {1}) - {2}", requestInfo.RequestId, requestInfo.ClientId, requestInfo.Status));

                try
                {
                    RemediationCallback requestCallback;
                    bool gotCallback = false;
                    lock (pendingAsyncRequests_)
                    {
                        // The lookup is done under the lock, but the callback runs outside it so a
                        // slow callback does not block registering new requests.
                        gotCallback = pendingAsyncRequests_.TryGetValue(requestInfo.RequestId, out requestCallback);
                    }
                    if (gotCallback)
                    {
                        requestCallback(requestInfo);

                        // InProgress and Pending keep the entry registered, so later
                        // notifications for the same id still reach the same callback; any other
                        // status is final.
                        bool isRequestFinished = (requestInfo.Status != RequestStatus.InProgress && requestInfo.Status != RequestStatus.Pending);
                        if (isRequestFinished)
                        {
                            UnregisterAsyncRequest(requestInfo.RequestId);
                        }
                    }
                    else if (null != defaultCallback_ && defaultCallback_ != requestCallback)
                    {
                        defaultCallback_(requestInfo);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from user callbacks are logged and swallowed so they cannot fault
                    // the WCF callback dispatch.
                    Log(e.ToString());
                }
            }
        }

        static private FactoryWrapper factory_;
        static private ChannelWrapper callbackChannel_ = null;

        /// <summary>
        /// Set by the subscription thread when its loop exits; Deinitialize waits on it for at most
        /// 5 seconds.
        /// </summary>
        static private ManualResetEvent finishedWhileLoopEvent = new ManualResetEvent(false);
        static private volatile bool channelDeinitialized_ = false;
        /// <summary>
        /// Monitor object used to wake the subscription thread when the channel opens, closes, or
        /// on shutdown.
        /// </summary>
        static private object channelStateChanged = new object();

        static private object lock_ = new Object();
        private bool disposed_;

        /// <summary>
        /// Initializes the proxy.
        /// </summary>
        /// <param name="clientId">Client identifier to be used</param>
        static public void Initialize(ClientIdentifier clientId)
        {
            Initialize(clientId, null, null);
        }

        /// <summary>
        /// Initializes the proxy.
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        /// <param name="callback">Callback function to be used with this proxy. This callback function will be called with responses from requests this proxy has made.</param>
        /// <seealso cref="RemediationCallback"/>
        static public void Initialize(ClientIdentifier clientId, RemediationCallback callback)
        {
            Initialize(clientId, callback, null);
        }

        /// <summary>
        /// Initializes the proxy.
        /// </summary>
        /// <param name="clientId">Client identifier to be used</param>
        /// <param name="log">Method to be used upon logging</param>
        /// <seealso cref="LogCallback"/>
        static public void Initialize(ClientIdentifier clientId, LogCallback log)
        {
            Initialize(clientId, null, log);
        }

        /// <summary>
        /// Initializes the proxy.
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        /// <param name="callback">Callback function to be used with this proxy. This callback function will be called with responses from requests this proxy has made.</param>
        /// <seealso cref="RemediationCallback"/>
        /// <param name="log">Method to be used upon logging</param>
        /// <seealso cref="LogCallback"/>
        static public void Initialize(ClientIdentifier clientId, RemediationCallback callback, LogCallback log)
        {
            // Initialize replaces all static state; calling it twice starts a second factory and
            // subscription thread without closing the first.
            lock (lock_)
            {
                try
                {
                    requestIdHelper_ = new RequestIdHelper(clientId);
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    // A missing endpoint while creating the id helper means the service is not
                    // running.
                    throw new ServiceDownException();
                }
                defaultCallback_ = callback;
                logCallback_ = log;
                InitializeChannel();
            }
        }

        /// <summary>
        /// Deinitializes the proxy.
        /// </summary>
        static public void Deinitialize()
        {
            lock (lock_)
            {
                // Pending callbacks are dropped first, so notifications arriving during shutdown
                // go only to the default callback.
                lock (pendingAsyncRequests_)
                {
                    pendingAsyncRequests_.Clear();
                }
                DeinitializeChannel();
            }
        }

        static public bool IsServiceAlive()
        {
            // Throws if Initialize has not been called, because callbackChannel_ is still null.
            if (callbackChannel_.State == CommunicationState.Opened)
            {
                return true;
            }

            // channel is not opened, try to re-subscribe to the service
            lock (channelStateChanged)
            {
                // Wakes the subscription thread so it retries at once instead of waiting out its 1
                // or 5 second delay.
                Monitor.Pulse(channelStateChanged);
            }
            // give some time to channel to get opened
            Thread.Sleep(500);

            // Only one recheck after the 500 ms wait; a service that needs longer to accept the
            // subscription is reported as down.
            return (callbackChannel_.State == CommunicationState.Opened);
        }

        /// <summary>
        /// RemediateFile Asynchronously quarantines or removes local file.
        /// </summary>
        /// <param name="path">Full path of the file to be removed</param>
        /// <param name="type">Remediation type of the file</param>
        /// <param name="incident_id">Reputation incident id from source sending the file.</param>
        /// <param name="ignoreReputation">Whether to ignore reputation verdict (Malicious or Clean) or not</param>
        /// <param name="targetInfo">Additional Target info (e.g. TargetHost for E85)</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long RemediateFile(string path, RemediationType type, string incident_id = null, bool ignoreReputation = false, TargetInfo targetInfo = null, RemediationCallback callback = null)
        {

            return RegisterAsyncRequest(callback, (requestId) =>
            {
                // The path is made absolute on the client, since the service runs with its own
                // working directory; GetFullPath throws to the caller for an invalid path.
                channel_.RemediationChannel.RemediateFile(requestId, Path.GetFullPath(path), type, incident_id, ignoreReputation, targetInfo);
            });
        }

        /// <summary>
        /// RemediateFileStream Asynchronously accepts a file stream and quarantines or removes the target file according the pre-defined remediation type (by policy).
        /// Up till service version 80.996 this API does not support remediation from a per-session context (ie. admin/user)
        /// </summary>
        /// <param name="fileName">File name of the file</param>
        /// <param name="fileContent">The file content to remediate</param>
        /// <param name="incident_id">Optional parameter of a reputation incident id for this remediation</param>
        /// <param name="targetInfo">Optional parameter of additional target info (e.g. TargetHost for E85)</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long RemediateFileStream(string fileName, byte[] fileContent, string incident_id = null, TargetInfo targetInfo = null, RemediationCallback callback = null)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.RemediateFileStream(requestId, fileName, fileContent, incident_id, targetInfo);
            });
        }

        /// <summary>
        /// RestoreFileFromQuarantine asynchronously restores a previously quarantine file specified by the path and content to its original location.
        /// file is identified by quarantine unique ID
        /// </summary>
        /// <param name="quarantineId">Quarantine service unique ID for the quarantined file</param>
        /// <param name="flags">Flags to boost behavior of the restored file</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long RestoreFileFromQuarantine(long quarantineId, FileRestoreFlags flags, RemediationCallback callback)
        {
            return RestoreFileFromQuarantineToPath(quarantineId, null, flags, callback);
        }

        /// <summary>
        /// RestoreFileFromQuarantine asynchronously restores a previously quarantine file specified by the path and content to its original location.
        /// file is identified by quarantine unique ID
        /// </summary>
        /// <param name="quarantineId">Quarantine service unique ID for the quarantined file</param>
        /// <param name="pathToRestore">Specify a non-default path to restore this file</param>
        /// <param name="flags">Flags to boost behavior of the restored file</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long RestoreFileFromQuarantineToPath(long quarantineId, string pathToRestore, FileRestoreFlags flags, RemediationCallback callback)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.RestoreFileFromQuarantine(quarantineId, requestId,
                    pathToRestore != null ? Path.GetFullPath(pathToRestore) : null,
                    flags);
            });
        }

        /// <summary>
        /// Deletes a file from quarantine by id.
        /// </summary>
        /// <param name="quarantineId">Unique id of quarantined file to delete.</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long DeleteQuarantinedFileById(long quarantineId, RemediationCallback callback)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.DeleteQuarantinedFileById(quarantineId, requestId);
            });
        }

        /// <summary>
        /// Gets full list of current file remediation requests to the service (remediate, quarantine, restore, delete).
        /// </summary>
        /// <param name="ids">List of IDs of all the requests are returned in this parameter</param>
        public void GetRequestsList(out long[] ids)
        {
            channel_.RemediationChannel.GetRequestsList(out ids);
        }

        /// <summary>
        /// Gets full list of quarantined files
        /// </summary>
        /// <param name="ids">List of IDs of all the quarantin entries are returned in this parameter</param>
        public void GetQuarantineList(out long[] ids)
        {
            channel_.RemediationChannel.GetQuarantineList(out ids);
        }

        /// <summary>
        /// Gets full list of quarantined entries matching specific reputation incident id
        /// </summary>
        /// <param name="incidentId">Received reputation incident id from source that sent the file.</param>
        /// <param name="ids">List of IDs of all the quarantin entries are returned in this parameter</param>
        public void GetQuarantineListByIncidentId(string incidentId, out long[] ids)
        {
            channel_.RemediationChannel.GetQuarantineListByIncidentId(incidentId, out ids);
        }

        /// <summary>
        /// Gets number of quarantined files which are not deleted. This information corresponds to the CPMonitor "quarantined" counter.
        /// </summary>
        /// <param name="count">Number of not deleted quarantined files is returned in this parameter</param>
        public void GetNumberOfNotDeletedQuarantineFiles(out long count)
        {
            channel_.RemediationChannel.GetNumberOfNotDeletedQuarantineFiles(out count);
        }

        /// <summary>
        /// Gets list of quarantined files matching path
        /// </summary>
        /// <param name="path">Full path of the file to be removed</param>
        /// <param name="ids">List of IDs of all the quarantin entries are returned in this parameter</param>
        public void GetQuarantineListByPath(string path, out long[] ids)
        {
            channel_.RemediationChannel.GetQuarantineListByPath(path, out ids);
        }

        /// <summary>
        /// Gets list of quarantined files matching md5
        /// </summary>
        /// <param name="md5">MD5 hash</param>
        /// <param name="ids">List of IDs of all the quarantin entries are returned in this parameter</param>
        public void GetQuarantineListByMD5(string md5, out long[] ids)
        {
            channel_.RemediationChannel.GetQuarantineListByMD5(md5, out ids);
        }

        /// <summary>
        /// Gets full details for the previously remediate request
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="request">Full request entry is retuned in this parameter</param>
        public void GetRequestById(long requestId, out Request request)
        {
            channel_.RemediationChannel.GetRequestById(requestId, out request);
        }

        /// <summary>
        /// Gets full details for the previously quarantined file
        /// </summary>
        /// <param name="quarantineId">The ID of the quarantine</param>
        /// <param name="quarantine">Full quarantine entry is retuned in this parameter</param>
        public void GetQuarantineById(long quarantineId, out Quarantine quarantine)
        {
            channel_.RemediationChannel.GetQuarantineById(quarantineId, out quarantine);
        }

        /// <summary>
        /// Import a qurantine from an external archive
        /// </summary>
        /// <param name="archivePath">Full path of the archive to import (e.g. c:\zipFiles\abcImportMe.zip)</param>
        public long QuarantineImport(string archivePath)
        {
            // Unlike the other operations this call is synchronous and registers no callback, so
            // its notifications go only to the default callback.
            long requestId = requestIdHelper_.GenerateId();
            channel_.RemediationChannel.QuarantineImport(requestId, Path.GetFullPath(archivePath), true);
            return requestId;
        }

        /// <summary>
        /// Terminates a process by process ID.
        /// </summary>
        /// <param name="pid">PID of the process</param>
        /// <param name="creationTime">Opaque identifier of the process, assigned by the kernel and guarantee to be unique.</param>
        /// <param name="incident_id">Reputation incident id from source that sent request to terminate the process.</param>
        /// <param name="ignoreReputation">Whether to ignore reputation verdict (Malicious or Clean) or not</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long TerminateProcess(int pid, long creationTime, string incident_id = null, bool ignoreReputation = false, RemediationCallback callback = null)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.TerminateProcess(pid, creationTime,
                    requestId, incident_id, ignoreReputation);
            });
        }

        /// <summary>
        /// Terminates a process by executable path.
        /// </summary>
        /// <param name="executable">Executable path of the process to terminate.</param>
        /// <param name="creationTime">Opaque identifier of the process, assigned by the kernel and guarantee to be unique.</param>
        /// <param name="incident_id">Reputation incident id from source that sent request to terminate the process.</param>
        /// <param name="ignoreReputation">Whether to ignore reputation verdict (Malicious or Clean) or not</param>
        /// <param name="targetInfo">Additional target information. This is being used for E85 to specify destination host to remediate.</param>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Id indentifier for the task (UID)</returns>
        /// <seealso cref="RemediationCallback"/>
        public long TerminateProcess(string executable, long creationTime, string incident_id = null, bool ignoreReputation = false, TargetInfo targetInfo = null, RemediationCallback callback = null)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.TerminateProcessByPath(executable, creationTime,
                    requestId, incident_id, ignoreReputation, targetInfo);
            });
        }

        /// <summary>
        /// Gets full list of process termination requests with specific reputation incident id
        /// </summary>
        /// <param name="incidentId">Received reputation incident id from source that sent request to terminate the process.</param>
        /// <param name="ids">List of entries IDs</param>
        public void GetProcessTerminations(string incidentId, out long[] ids)
        {
            channel_.RemediationChannel.GetProcessTerminationsByIncidentId(incidentId, out ids);
        }

        /// <summary>
        /// Gets full list of requests matching an incident id, a client id and a request type
        /// </summary>
        /// <param name="incidentId">Reputation incident id from source that sent the request.</param>
        /// <param name="clientID">the client id</param>
        /// <param name="type">The request type</param>
        /// <param name="ids">List of entries IDs</param>
        public void GetListFromDBByIncidentIDClientIDAndType(string incidentId, ClientIdentifier clientID, RequestType type, out long[] ids)
        {
            channel_.RemediationChannel.GetListFromDBByIncidentIDClientIDAndType(incidentId, clientID, type, out ids);
        }

        /// <summary>
        /// Gets process termination from DB corresponding with a given ID
        /// </summary>
        /// <param name="id">The id of the termination request</param>
        /// <param name="processes">Terminated Processes</param>
        public void GetTerminatedProcessesById(long id, out TerminatedProcess[] processes)
        {
            channel_.RemediationChannel.GetProcessTerminationById(id, out processes);
        }

        /// <summary>
        /// DeleteAll Deletes a file from quarantine and removes it from OPSEC altogether.
        /// Note: this function requires a service version higher than 80.813 to work.
        /// </summary>
        /// <param name="callback">Callback method to call upon responses. If omitted the default callback method provided to proxy on Initialize will be used.</param>
        /// <returns>Returns the request id of this task.</returns>
        public long DeleteAllQuarantinedFiles(RemediationCallback callback = null)
        {
            return RegisterAsyncRequest(callback, (requestId) =>
            {
                channel_.RemediationChannel.DeleteAllQuarantinedFiles(requestId);
            });
        }

        /// <summary>
        /// Sends the request (one-way) and returns its id; a callback is registered before sending
        /// so that no early notification is missed, and removed again if the sending fails.
        /// </summary>
        private static long RegisterAsyncRequest(RemediationCallback callback, Action<long> requestAction)
        {
            long requestId = requestIdHelper_.GenerateId();
            // register delegate for this request
            if (callback != null)
            {
                lock (pendingAsyncRequests_)
                {
                    // Ids already in use by a pending request are skipped, so a callback is never
                    // overwritten.
                    while (pendingAsyncRequests_.ContainsKey(requestId))
                    {
                        requestId = requestIdHelper_.GenerateId();
                    }
                    pendingAsyncRequests_.Add(requestId, callback);
                }
            }

            // send the request: its result comes in its notifications
            try
            {
                requestAction(requestId);
                return requestId;
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                UnregisterAsyncRequest(requestId);
                throw new ServiceDownException();
            }
            catch
            {
                UnregisterAsyncRequest(requestId);
                throw;
            }
        }
        static private void UnregisterAsyncRequest(long id)
        {
            lock (pendingAsyncRequests_)
            {
                pendingAsyncRequests_.Remove(id);
            }
        }



        #region Private Helper functions

        // Log to target logging function
        internal static void Log(String message)
        {
            if (null != logCallback_)
            {
                logCallback_(message);
            }
        }

        static private void InitializeChannel()
        {
            // The callback instance created here receives notifications for every channel built
            // from this factory, including those of proxy instances.
            factory_ = new FactoryWrapper(new ServiceNotifications());
            callbackChannel_ = new ChannelWrapper(factory_);
            // When the subscription channel closes, the waiting subscription thread is woken so it
            // can resubscribe.
            callbackChannel_.Closed += delegate(Object sender, EventArgs e)
            {
                lock (channelStateChanged)
                {
                    Monitor.Pulse(channelStateChanged);
                }
            };
            // Started as a background thread in its own first line, so it never keeps the process
            // alive.
            Thread keepSubscribeToTheServiceThread = new Thread(() => KeepSubscribeToTheServiceThread());
            keepSubscribeToTheServiceThread.Start();
        }
        static private void DeinitializeChannel()
        {
            // The flag is set before the pulse so the woken thread sees it and leaves its loop.
            channelDeinitialized_ = true;
            lock (channelStateChanged)
            {
                Monitor.Pulse(channelStateChanged);
            }

            // Waits at most 5 seconds; if the thread is stuck in a blocking Subscribe call,
            // shutdown continues without it.
            finishedWhileLoopEvent.WaitOne(5000);

            try
            {
                callbackChannel_.Close();
                factory_.Close();
            }
            catch (Exception)
            {
                // calling this function is a last call before exit so we don't care about its results
            }
        }

        /// <summary>
        /// Keeps one subscription open: subscribe, wait while the channel is open, then resubscribe
        /// after a short delay until Deinitialize sets the flag.
        /// </summary>
        static private void KeepSubscribeToTheServiceThread()
        {
            Thread.CurrentThread.IsBackground = true;

            bool bLoggedConnected = false;

            try
            {
                while (!channelDeinitialized_)
                {
                    try
                    {
                        // Accessing RemediationChannel recreates the channel if it was closed
                        // after a fault, so each retry uses a fresh channel.
                        callbackChannel_.RemediationChannel.Subscribe();
                    }
                    catch
                    {
                        // channel is disconnected
                        if (callbackChannel_.State != CommunicationState.Opened)
                        {
                            // The flag marks that the connected state was last logged, so connect
                            // and disconnect are each logged once per transition rather than on
                            // every retry.
                            if (bLoggedConnected)
                            {
                                Log("Disconnect from the Remediation Service");
                                bLoggedConnected = false;
                            }

                            lock (channelStateChanged)
                            {
                                // Waits up to 5 seconds before retrying, or less if
                                // IsServiceAlive, a state change or Deinitialize pulses.
                                Monitor.Wait(channelStateChanged, new TimeSpan(0, 0, 5));
                            }
                        }
                    }

                    while (callbackChannel_.State == CommunicationState.Opened && !channelDeinitialized_)
                    {
                        if (!bLoggedConnected)
                        {
                            Log("Connect to the Remediation Service");
                            bLoggedConnected = true;
                        }
                        lock (channelStateChanged)
                        {
                            // No timeout: only a pulse from a Closed or Opened event,
                            // IsServiceAlive or Deinitialize ends this wait, and the state is then
                            // checked again.
                            Monitor.Wait(channelStateChanged);
                        }
                    }

                    // connection is closed meaning it's time to re-subscribe
                    Log(String.Format("Communication state is {0}", callbackChannel_.State));
                    if (!channelDeinitialized_)
                    {
                        // sleep a second before resubscribe to save resources - we want to resubscribe sooner only in case service was just started
                        lock (channelStateChanged)
                        {
                            Monitor.Wait(channelStateChanged, new TimeSpan(0, 0, 1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception ends the thread for good; the event is still set so
                // Deinitialize does not wait the full 5 seconds.
                Log(String.Format("KeepSubscribeToTheServiceThread threw {0}", e.ToString()));
            }
            finishedWhileLoopEvent.Set();
        }
        #endregion


        #region IDisposable Members

        ~RemediationProxy()
        {
            // Only managed channel cleanup exists, and it is skipped from the finalizer because
            // the channel may already be finalized.
            Dispose(false);
        }

        static RemediationProxy()
        {
            AssemblyResolver.AddDirectory(Paths.JsonNetLibraryPath);
            // The type initializer throws if the signature check fails, so every later use of
            // RemediationProxy fails with a TypeInitializationException.
            if (!CertificateHelper.IsSignedByCP(null))
            {
                throw new Exception("Failed to validate Weldevel certificate");
            }
        }

        public RemediationProxy()
        {
            disposed_ = false;
            // Requires Initialize first; otherwise factory_ is null and the first channel access
            // throws.
            channel_ = new ChannelWrapper(factory_);
            // Opening this instance's channel wakes the subscription thread so it can resubscribe
            // early, in case the service has just started.
            channel_.Opened += delegate(Object sender, EventArgs e)
            {
                lock (channelStateChanged)
                {
                    Monitor.Pulse(channelStateChanged);
                }
            };
            try
            {
                // Opened here, before any request: requests sent at once on a channel that is not
                // open each try to open it, and all but one fail.
                channel_.Open();
            }
            catch (Exception e) when (e is CommunicationException || e is System.Net.Sockets.SocketException)
            {
                // The service is down: the first request opens the channel.
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed_)
            {
                if (disposing)
                {
                    // Only this instance's channel is closed; the shared factory and subscription
                    // stay until Deinitialize.
                    channel_.Close();
                }

                disposed_ = true;
            }
        }
        #endregion

    }
    public class ServiceDownException : Exception
    {
        public ServiceDownException()
            : base()
        {
        }
    }
}
