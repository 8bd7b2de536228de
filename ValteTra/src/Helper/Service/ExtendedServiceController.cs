/*
 * Adds logged start and stop operations to ServiceController. Each can optionally wait for the
 * target status and then watch the service's process for a set time to catch a crash, a restart or
 * an unexpected start. Stopping sets a registry flag through ServiceHelper.SetRegStopServices
 * before it sends the stop request and clears it in a finally block. It captures the service's
 * process name first, so it can fall back to killing that process when the normal stop throws.
 * Failures come out as StartServiceException or StopServiceException wrapping the cause, with the
 * service name in Data["Service"].
 */
using System;
using System.Linq;
using System.ServiceProcess;
using ValteTra.Helper.Log;

namespace ValteTra.Helper.Service
{
    public class ExtendedServiceController : ServiceController
    {
        private static Type _source = typeof(ExtendedServiceController);
        /// <summary>
        /// Hides the inherited ServiceName and is assigned only in the constructors, from the name
        /// the base controller was built with.
        /// </summary>
        public string ServiceName { get; private set; }

        public ExtendedServiceController(string service) : base(service.ToString())
        {
            this.ServiceName = service;
        }

        public ExtendedServiceController(ServiceController controller) : base(controller.ServiceName)
        {
            this.ServiceName = controller.ServiceName;
        }

        /// <summary>
        /// Looks up installed services by exact, case-sensitive name. When nothing matches, null
        /// reaches the copy constructor and controller.ServiceName throws NullReferenceException.
        /// </summary>
        public static ExtendedServiceController GetService(string serviceName)
        {
            return new ExtendedServiceController(
                        ServiceController.GetServices()
                        .FirstOrDefault(s => s.ServiceName == serviceName)
            );
        }

        /// <summary>
        /// Returns true when the service is running at the end, and false when it is not, for
        /// example when no wait timeout was given and the service had not yet reached Running.
        /// Every exception, including a WaitForStatus timeout or a crash found by monitoring, is
        /// rethrown as StartServiceException.
        /// </summary>
        public bool StartService(TimeSpan? timeoutWaitStatus = null, TimeSpan? timeoutMonitoring = null)
        {
            try
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Try start ----> {0}", ServiceName);

                // Refresh discards cached status, so the Running check below sees the service's
                // current state.
                Refresh();

                if (Status == ServiceControllerStatus.Running)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "The service {0} already running", ServiceName);
                    return true;
                }

                // A service still stopping is given the wait timeout to reach Stopped before Start
                // is called; without a timeout, Start is called at once.
                if (Status == ServiceControllerStatus.StopPending && timeoutWaitStatus != null)
                {
                    WaitForStatus(ServiceControllerStatus.Stopped, timeoutWaitStatus.Value);
                }

                // start the service
                Start();

                if (timeoutWaitStatus != null)
                {
                    WaitForStatus(ServiceControllerStatus.Running, timeoutWaitStatus.Value);
                }

                CallbackLogManager.Instance.Debug(_source, "Checking if services crashing");

                // Monitoring runs only when a timeout is given and blocks the calling thread for
                // that whole span.
                if (timeoutMonitoring != null)
                {
                    MonitorStartService(timeoutMonitoring.Value);
                }

                if (Status == ServiceControllerStatus.Running)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "service {0} started", ServiceName);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new StartServiceException(ServiceName, string.Format("Cannot start service '{0}' (Error={1})", ServiceName, ex.GetType()), ex);
            }
        }

        /// <summary>
        /// Throws a plain Exception when the process snapshot taken after the sleep differs from
        /// the one taken before, which it treats as the service restarting or crashing.
        /// </summary>
        internal void MonitorStartService(TimeSpan timeout)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Check that {0} service does not crash unexpectedly during {1}s", ServiceName, timeout.TotalSeconds);

            /*finding the process linked with the service to look if it restarts*/
            var serviceProcess = ServiceHelper.GetProcessByServiceName(ServiceName);
            // GetProcessByServiceName returns null when the service has no process or the lookup
            // fails, and this line then throws NullReferenceException, which StartService wraps.
            var processName = serviceProcess.ProcessName;

            /*current state of the service*/
            var snapshotBefore = ProcessHelper.TakeProcSnapshot(processName);

            /*waiting timeout (give some time for the service to restart)*/
            System.Threading.Thread.Sleep(timeout);

            /*current state of the service (after timeout)*/
            var snapshotAfter = ProcessHelper.TakeProcSnapshot(processName);

            // Snapshots are taken by process name, so equality is decided by ProcessHelper.Compare
            // over whatever processes share that name.
            if (ProcessHelper.Compare(snapshotBefore, snapshotAfter))
            {
                CallbackLogManager.Instance.DebugFormat(_source, "The service '{0}' is running correctly", ServiceName);
            }
            else
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "There is a problem, the service '{0}' is restarting/crashing", ServiceName);
                throw new Exception("the service is restarting/crashing");
            }
        }

        /// <summary>
        /// command values from 128 to 255 are sent with ExecuteCommand instead of Stop, since that
        /// is the range Windows keeps for custom service control codes. True means stopped,
        /// including already stopped; false means the wait finished without a confirmed stop. Only
        /// an exception leads to the retry and kill fallback.
        /// </summary>
        public bool StopService(int command, TimeSpan? timeoutWaitStatus = null, TimeSpan? timeoutMonitoring = null, bool killIfRunning = false)
        {
            string processName = String.Empty;

            try
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Try stop ----> {0}", ServiceName);

                /*backup get process name for stilkill*/
                processName = ServiceHelper.GetProcessNameFromServiceName(ServiceName);

                // The process name was read above, before stopping. A stopped service has
                // ProcessId 0, so afterwards GetProcessNameFromServiceName returns null.
                Refresh();

                if (Status == ServiceControllerStatus.Stopped)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "The service {0} already stopped", ServiceName);
                    return true;
                }

                // Set only after the already-stopped early return, and reset in the finally block
                // on every exit.
                ServiceHelper.SetRegStopServices(true);

                if (command > 127 && command < 256)
                {
                    // stop the service first using a custom command.
                    ExecuteCommand(command);
                }
                else
                {
                    // stop the service first.
                    Stop();
                }

                // A false result here is returned as it is; the kill path is not taken.
                return WaitAfterStop(timeoutWaitStatus, timeoutMonitoring);
            }
            catch (Exception ex)
            {
                /*wait if the service is stopping*/
                if (Status != ServiceControllerStatus.Stopped &&
                    WaitAfterStop(timeoutWaitStatus, timeoutMonitoring))
                {
                    // If the service was still stopping when the exception came, a second wait
                    // that ends in Stopped counts as success.
                    return true;
                }

                // Killing happens only on request and only when a process name was captured. A
                // process that cannot be killed throws StopServiceException, and after a kill the
                // optional monitoring can still throw one.
                if (killIfRunning &&
                    processName != null)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "Cannot stop {0} service, needs to kill its process {1}", ServiceName, processName);

                    if (!ProcessHelper.KillProcIfRunning(processName))
                    {
                        throw new StopServiceException(ServiceName, string.Format("Cannot stop '{0}' (Error={1})", ServiceName, "unable to kill service"), ex);
                    }
                    else if (timeoutMonitoring != null)
                    {
                        MonitorStopService(timeoutMonitoring.Value, processName);
                    }

                    return true;
                }
                else
                {
                    throw new StopServiceException(ServiceName, string.Format("Cannot stop '{0}' (Error={1})", ServiceName, ex.GetType()), ex);
                }
            }
            finally
            {
                // Runs on every exit, so the registry flag never stays TRUE after this call.
                ServiceHelper.SetRegStopServices(false);
            }
        }

        /// <summary>
        /// Waits for Stopped when a timeout is given. Then, if monitoring is requested, it confirms
        /// that no process with the service's name comes back. It re-reads the process name itself,
        /// which is null if the service has already stopped.
        /// </summary>
        private bool WaitAfterStop(TimeSpan? timeoutWaitStatus = null, TimeSpan? timeoutMonitoring = null)
        {
            /*saving processName for monitoring*/
            var processName = ServiceHelper.GetProcessNameFromServiceName(ServiceName);

            /*verify that the timeout has not been reached*/
            if (timeoutWaitStatus != null)
            {
                WaitForStatus(ServiceControllerStatus.Stopped, timeoutWaitStatus.Value);
            }

            /*verify the service stoppped*/
            if (Status == ServiceControllerStatus.Stopped)
            {

                /*monitor that the service is really stopping*/
                if (timeoutMonitoring != null)
                {
                    MonitorStopService(timeoutMonitoring.Value, processName);
                }

                // Checked again after monitoring, since the sleep inside it leaves time for the
                // service to come back.
                if (Status == ServiceControllerStatus.Stopped)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "service {0} stopped", ServiceName);
                    return true;
                }
                else
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "service {0} has started unexpetedly", ServiceName);
                }
            }
            else
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "service {0} has not stopped after timeout", ServiceName);
            }

            return false;
        }
        /// <summary>
        /// Sleeps for the whole timeout and then takes a single snapshot. Any non-null snapshot is
        /// read as the process running again and throws StopServiceException with no inner
        /// exception.
        /// </summary>
        internal void MonitorStopService(TimeSpan timeout, string processName)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Check that {0} service doesn't start unexpectedly during {1}s", ServiceName, timeout.TotalSeconds);

            System.Threading.Thread.Sleep(timeout);

            var snapshotAfter = ProcessHelper.TakeProcSnapshot(processName);

            /*verify that the service is not restarting/crashing*/
            if (snapshotAfter != null)
            {
                throw new StopServiceException(ServiceName, string.Format("Cannot stop '{0}' (Error={1})", ServiceName, "the service started unexpectedly"), null);
            }
        }
    }


    /// <summary>
    /// The three-argument constructor also stores the service name under Data["Service"]; the
    /// others leave Data empty.
    /// </summary>
    public class StopServiceException : Exception
    {
        public StopServiceException()
        {
        }
        public StopServiceException(string message)
        : base(message)
        {
        }
        public StopServiceException(string message, Exception inner)
        : base(message, inner)
        {
        }
        public StopServiceException(string service, string message, Exception inner)
        : base(message, inner)
        {
            Data["Service"] = service;
        }
    }

    /// <summary>
    /// Both constructors that take a service name record it under Data["Service"].
    /// </summary>
    public class StartServiceException : Exception
    {
        public StartServiceException()
        {
        }
        public StartServiceException(string service, string message)
        : base(message)
        {
            Data["Service"] = service;
        }
        public StartServiceException(string service, string message, Exception inner)
        : base(message, inner)
        {
            Data["Service"] = service;
        }
    }
}
