using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace ValteTra.Helper
{
    /// <summary>
    /// Enables monitoring a registry key for changes.
    /// </summary>
    public class RegistryMonitorHelper
    {
        /// <summary>
        /// The registry key being monitored.
        /// </summary>
        private readonly RegistryKey _registryKey;

        /// <summary>
        /// The thread which watches for registry changes.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Used to tag log entries from this class.
        /// </summary>
        private static readonly Type _source = typeof(RegistryMonitorHelper);

        /// <summary>
        /// An event used to signal that the monitoring thread should terminate.
        /// </summary>
        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);

        /// <summary>
        /// Locks the thread so that background threads do not create race conditions when accessing it.
        /// </summary>
        private object _threadLock = new object();

        /// <summary>
        /// Event raised when a change to the registry key has been made.
        /// </summary>
        public event EventHandler RegChanged;

        /// <summary>
        /// Event raised when an execption occurs.
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// The filter to list the changes that should be watched for.
        /// </summary>
        private RegChangeNotifyFilter _regFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute | RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security;

        /// <summary>
        /// Initializes a new instance of RegistryMonitor.
        /// </summary>
        /// <param name="registryKey">The registry key to monitor.</param>
        public RegistryMonitorHelper(RegistryKey registryKey)
        {
            if (registryKey == null)
            {
                throw new ArgumentNullException(nameof(registryKey));
            }

            _registryKey = registryKey;
        }

        public RegistryMonitorHelper(RegistryHive hive, string path, RegistryView view)
        {
            // The base key handle opened here is never disposed. Only the subkey is kept.
            _registryKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);

            if (_registryKey == null)
            {
                // If the registry key does not exist, we cannot watch it.
                throw new ApplicationException("Can't monitor registry that does not exits");
            }
        }

        /// <summary>
        /// 开始监控
        /// </summary>
        public void Start()
        {
            lock (_threadLock)
            {
                if (!IsMonitoring)
                {
                    // Resets the event, because after Stop it stays set and a new thread would
                    // exit straight away.
                    _eventTerminate.Reset();

                    // Create and start a new thread that will monitor for registry changes
                    _thread = new Thread(MonitorThread);
                    // Background thread, so it does not keep the process alive if Stop is never
                    // called.
                    _thread.IsBackground = true;
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Terminates monitoring on the registry key.
        /// </summary>
        public void Stop()
        {
            lock (_threadLock)
            {
                Thread thread = _thread;
                if (thread != null)
                {
                    // Signal the thread to teminate and wait for it to exit
                    _eventTerminate.Set();
                    // Join runs while holding the lock, so Start, Stop and filter changes wait
                    // until the thread has exited.
                    thread.Join();

                    _thread = null;
                }
            }
        }

        /// <summary>
        /// Returns true if the the class is currently monitoring.
        /// </summary>
        public bool IsMonitoring => _thread != null;

        /// <summary>
        /// Gets / sets the filter to list the changes that should be watched for.
        /// </summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter
        {
            // Read without the lock. Changes are allowed only while monitoring is stopped.
            get
            {
                return _regFilter;
            }

            set
            {
                lock (_threadLock)
                {
                    if (IsMonitoring)
                    {
                        throw new InvalidOperationException("Monitoring thread is already running");
                    }

                    _regFilter = value;
                }
            }
        }

        private void MonitorThread()
        {
            try
            {
                ThreadLoop();
            }
            catch (Exception e)
            {
                OnError(e);
            }
            // Clearing this here lets IsMonitoring turn false after an error. This write happens
            // outside _threadLock.
            _thread = null;
        }

        private void ThreadLoop()
        {
            // Notification is asynchronous and is registered again on every pass, because each
            // registration fires only once.
            var eventNotify = new AutoResetEvent(false);
            var events = new WaitHandle[] { eventNotify, _eventTerminate };
            while (!_eventTerminate.WaitOne(0, true))
            {
                // Second argument true: the whole subtree is watched. Last argument true:
                // asynchronous, so the event is signalled instead of the call blocking.
                int result = Advapi32.RegNotifyChangeKeyValue(
                    _registryKey.Handle, true,
                    _regFilter, eventNotify.SafeWaitHandle, true);

                if (result != 0)
                {
                    throw new Win32Exception(result);
                }

                // Check if the change notification was triggered
                int index = WaitHandle.WaitAny(events);
                // Index 1 is the terminate event; the loop condition then ends the thread.
                if (index == 0)
                {
                    // Registry change event raised
                    OnRegChanged();
                }
            }
        }

        protected virtual void OnRegChanged()
        {
            // No event args are passed; handlers get null.
            RegChanged?.Invoke(this, null);
        }

        protected virtual void OnError(Exception e)
        {
            CallbackLogManager.Instance.Error(_source, $"Failed to monitor '{_registryKey?.Name ?? "<null>"}'", e);
            Error?.Invoke(this, new ErrorEventArgs(e));
        }
    }
}
