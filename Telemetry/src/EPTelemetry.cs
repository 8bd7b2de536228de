/*
 * Collects telemetry records from callers, queues them, and sends them one by one on a single
 * worker thread that the private constructor of the shared instance starts. Every Post method
 * builds a TelemetryData and only enqueues it. TelemetryThread dequeues each record and hands it
 * to InternalPostTelemetry, which applies the registry policy, sends the request and, on a network
 * I/O failure, stores the request text in PersistentTelemetry for later retry. The enqueue and
 * send paths share _lock, IsFinished and the TelemetryQueueEmpty event so that waiters learn when
 * the queue has drained. Extension methods let a logger report an exception and post it in one
 * call.
 */
using EPNetAssemblyResolver;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.FailureHandling;
using ValteTra.Helper.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telemetry
{
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Core;
    using OfflineTelemetry;

    public class EPTelemetry : IDisposable
    {
        internal static readonly ILog logger = CallbackLogManager.Instance;
        internal static readonly Type source = typeof(EPTelemetry);
        /// <summary>
        /// _lock makes each enqueue and its event reset happen together, and the worker's empty
        /// check and its event set happen together, so the event cannot stay set while a record
        /// waits.
        /// </summary>
        internal static readonly object _lock = new object();
        private const string EPSecurityRegistryPath = @"CheckPoint\Endpoint Security";
        private const string TelemetryValueName = @"Telemetry";
        private const int ExtensionPingType = 119018;
        private const int EFRPingType = 104109;
        private const int MaxFieldSize = 4000;

        // The worker thread will continue handling pending request even if this thread has exited.

        private static readonly EPTelemetry _instance = new EPTelemetry();
        /// <summary>
        /// Starts signaled because the queue starts empty; it is reset on every enqueue and set
        /// only when a send finds the queue empty.
        /// </summary>
        private ManualResetEvent TelemetryQueueEmpty = new ManualResetEvent(true);

        /// <summary>
        /// Stays null in interactive processes, so failed requests there are not stored for retry.
        /// </summary>
        private PersistentTelemetry _telemetryTask;
        private BlockingQueue<TelemetryData> _telemetryQueue;

        /// <summary>
        /// Raised on the worker thread while _lock is held, each time a send leaves the queue
        /// empty.
        /// </summary>
        public event EventHandler<EventArgs> JobsFinished;

        protected virtual void OnJobsFinished(EventArgs e)
        {
            EventHandler<EventArgs> handler = JobsFinished;
            if (handler != null) handler(this, e);
        }

        public void PostTelemetryAsync(TelemetryData data)
        {
            InternalPostTelemetryAsync(data);
        }

        /// <summary>
        /// Fields left out keep empty strings or zero; the record is only queued, not sent, when
        /// this returns.
        /// </summary>
        public void PostTelemetry(Enum type,
                    string metaData1 = "", string metaData2 = "",
                    string strField6 = "", string strField7 = "", string strField8 = "",
                    string strField9 = "", string strField10 = "",
                    int intField2 = 0, int intField3 = 0, int intField4 = 0, int intField5 = 0,
                    int intField6 = 0, int intField7 = 0, int intField8 = 0, int intField9 = 0,
                    int intField10 = 0, string ck = "")
        {
            var data = new TelemetryData(type)
            {
                metaData1 = metaData1,
                metaData2 = metaData2,
                intField2 = intField2,
                intField3 = intField3,
                intField4 = intField4,
                intField5 = intField5,
                intField6 = intField6,
                intField7 = intField7,
                intField8 = intField8,
                intField9 = intField9,
                intField10 = intField10,
                strField6 = strField6,
                strField7 = strField7,
                strField8 = strField8,
                strField9 = strField9,
                strField10 = strField10,
                ck = ck
            };

            InternalPostTelemetryAsync(data);
        }

        /// <summary>
        /// Waits at most timeout milliseconds; the WaitOne result is dropped, so IsFinished is how
        /// a caller tells a drained queue from an expired wait.
        /// </summary>
        public void WaitUntilFinished(int timeout)
        {
            TelemetryQueueEmpty.WaitOne(timeout);
        }

        public bool IsFinished
        {
            get;
            private set;
        }

        /// <summary>
        /// strField9 holds the Data dictionary as JSON after the prefix "exception.Data =&gt; ", or
        /// the text "Serialization failure" when JsonHelper cannot serialize it; exception must be
        /// non-null because its members are read directly.
        /// </summary>
        public void PostException(Exception exception, Enum telemetryType, string comment, string ck = null)
        {
            string serializedData = null;
            var data = new TelemetryData(telemetryType)
            {
                ck = ck,
                metaData1 = exception.StackTrace,
                metaData2 = Environment.MachineName,
                strField6 = exception.GetType().Name,
                strField7 = exception.Message,
                strField8 = exception.InnerException == null ? "" : exception.InnerException.ToString(),
                strField9 = (exception.Data == null ? "" : "exception.Data => " + (JsonHelper.TrySerialize(exception.Data, out serializedData, false) ? serializedData : "Serialization failure")),
                strField10 = comment
            };

            InternalPostTelemetryAsync(data);
        }

        public void PostUnhandledException(UnhandledExceptionEventArgs e, Enum telemetryType, string comment, string ck = null)
        {
            var ex = (Exception)e.ExceptionObject;
            var crashContent = UnhandledExceptionHelper.GetCrashContent(ex, e.IsTerminating);
            // intField2 is 1 only when IsNativeException returns true and 2 otherwise; intField10
            // carries the HResult.
            var data = new TelemetryData(telemetryType)
            {
                ck = ck,
                metaData1 = UnhandledExceptionHelper.GetStackTrace(ex),
                metaData2 = crashContent,
                intField2 = UnhandledExceptionHelper.IsNativeException(ex) == true ? 1 : 2,
                strField6 = ex.Message,
                strField7 = e.IsTerminating.ToString(),
                strField8 = ex.InnerException == null ? "" : ex.InnerException.ToString(),
                strField9 = UnhandledExceptionHelper.GetExceptionDescription(ex),
                strField10 = comment,
                intField10 = ex.HResult
            };

            InternalPostTelemetryAsync(data);
        }

        /// <summary>
        /// The string will be split to 4000 blocks
        /// </summary>
        /// <param name="serializedData"></param>
        public void PostSplitStringTelemetry(string serializedData, Enum type)
        {
            // Null or empty input posts nothing. Pieces from SplitData fill strField6 to
            // strField10, then metaData1 and metaData2; only indices 0 to 6 are read, so an eighth
            // or later piece is not posted.
            if (!string.IsNullOrEmpty(serializedData))
            {
                var splittedData = SplitData(serializedData);
                var data = new TelemetryData(type)
                {
                    strField6 = splittedData.SafeElementAt(0),
                    strField7 = splittedData.SafeElementAt(1),
                    strField8 = splittedData.SafeElementAt(2),
                    strField9 = splittedData.SafeElementAt(3),
                    strField10 = splittedData.SafeElementAt(4),
                    metaData1 = splittedData.SafeElementAt(5),
                    metaData2 = splittedData.SafeElementAt(6)
                };

                InternalPostTelemetryAsync(data);

            }
        }

        public IEnumerable<string> SplitData(string data)
        {
            return StringHelper.SplitBySize(data, MaxFieldSize);
        }

        /// <summary>
        /// Clearing IsFinished and resetting the event in the same lock as the enqueue keeps
        /// WaitUntilFinished from returning while this record is pending.
        /// </summary>
        internal void InternalPostTelemetryAsync(TelemetryData data)
        {
            lock (_lock)
            {
                _telemetryQueue.Enqueue(data);
                IsFinished = false;
                TelemetryQueueEmpty.Reset();
            }
        }

        /// <summary>
        /// forceSend or an external ping type skips the policy check. When policy blocks the send,
        /// rc stays Success and the method returns true.
        /// </summary>
        internal bool InternalPostTelemetry(TelemetryData data, bool forceSend = false)
        {
            TelemetryResult rc = TelemetryResult.Success;

            var bypassPolicyForTheseTypes = forceSend || IsExternalPing(data);
            if (!bypassPolicyForTheseTypes && IsTelemetryDisabled)
            {
                logger.WriteLog(source, LogLevel.Info, "Not sending telemetry, disabled in policy (from registry)");
            }
            else
            {
                TelemetryRequest req = EPTelemetryHelper.BuildTelemetryRequest(data);

                rc = EPTelemetryAPI.PostTelemetry(req);
                // Only network I/O failures are kept for retry, and only when offline storage
                // exists; other failures just make the method return false.
                if (rc == TelemetryResult.NetIoFailure && _telemetryTask != null)
                {
                    _telemetryTask.StoreTelemetryRequest(req.ToString());
                }
            }
            lock (_lock)
            {
                // The current record was dequeued before this call, so zero means nothing else is
                // waiting; this check runs after sent and skipped records alike.
                if (_telemetryQueue.Count == 0)
                {
                    IsFinished = true;
                    TelemetryQueueEmpty.Set();
                    OnJobsFinished(new EventArgs());
                }
            }

            return (rc == TelemetryResult.Success);
        }

        private static bool IsTelemetryDisabled
        {
            get
            {
                object telemetry;
                // Telemetry is disabled only when the value exists, is an int and equals 0; a
                // missing value, another type or any other number leaves it on.
                return RegistryHelper.TryGetValueSoftwareX86(EPSecurityRegistryPath, TelemetryValueName, out telemetry)
                    && telemetry is int && (int)telemetry == 0;
            }
        }

        private static bool IsExternalPing(TelemetryData data)
        {
            // Convert.ToInt32 gives the enum's underlying value, so a value of any enum type that
            // matches either constant counts as an external ping.
            var type = Convert.ToInt32(data.type);
            return type == ExtensionPingType
                || type == EFRPingType;
        }

        /// <summary>
        /// Send messages using EPTelemetryAPI.PostTelemetry
        /// </summary>
        private void TelemetryThread()
        {
            TelemetryData data;
            // Each record gets its own try block so one failing send does not end the loop; the
            // loop ends when TryDequeue returns false.
            while (_telemetryQueue.TryDequeue(out data))
            {
                try
                {
                    InternalPostTelemetry(data);
                }
                catch (Exception ex)
                {
                    logger.WriteLog(source, LogLevel.Fatal, (object)"Unhandled exception occurred in the telemetry thread", ex);
                }
            }
        }

        /// <summary>
        /// Closes the queue that the worker thread reads, then removes the scheduled retry task
        /// when offline storage exists.
        /// </summary>
        public void Dispose()
        {
            _telemetryQueue.Close();
            if (_telemetryTask != null)
            {
                _telemetryTask.RemoveAndCancel();
            }
        }

        /// <summary>
        /// Runs before the instance field initializer needs it and loads ValteTra from the
        /// caller's directory when present there.
        /// </summary>
        static EPTelemetry()
        {
            var valteTraPath = Path.Combine(AssemblyHelper.GetCallingAssemblyDirectoryPath(), "ValteTra.dll");
            if (File.Exists(valteTraPath))
                Assembly.LoadFrom(valteTraPath);
        }
        public static EPTelemetry Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// TLS mode is set before any request is built, and the queue exists before the worker
        /// starts. The worker is a foreground thread at BelowNormal priority.
        /// </summary>
        private EPTelemetry()
        {
            TLSHelper.SetTlsMode();
            _telemetryQueue = new BlockingQueue<TelemetryData>(int.MaxValue);
            if (!Environment.UserInteractive)
            {
                _telemetryTask = new PersistentTelemetry();
            }
            IsFinished = true;
            ThreadingHelper.StartInvariantCultureThread(TelemetryThread, ThreadPriority.BelowNormal, isBackground: false);
        }
    }

    /// <summary>
    /// Each method logs first and then posts the same exception through Instance; comment must be
    /// non-null because its ToString() becomes the telemetry comment.
    /// </summary>
    public static class LogExceptionTelemetryExtension
    {
        public static void Warn(this ILog logger, Type source, object comment, Exception ex, Enum telemetryType)
        {
            logger.Warn(source, comment, ex);
            EPTelemetry.Instance.PostException(ex, telemetryType, comment.ToString());
        }
        public static void Error(this ILog logger, Type source, object comment, Exception ex, Enum telemetryType)
        {
            logger.Error(source, comment, ex);
            EPTelemetry.Instance.PostException(ex, telemetryType, comment.ToString());
        }

        /// <summary>
        /// Uses the Type as the log source and routes through CallbackLogManager.Instance to the
        /// ILog overload above.
        /// </summary>
        public static void Error(this Type source, object comment, Exception ex, Enum telemetryType)
        {
            CallbackLogManager.Instance.Error(source, comment, ex, telemetryType);
        }

        /// <summary>
        /// The cast throws InvalidCastException when ExceptionObject is not an Exception, before
        /// anything is posted.
        /// </summary>
        public static void ErrorUnhandled(this ILog logger, Type source, object comment, UnhandledExceptionEventArgs ex, Enum telemetryType)
        {
            logger.Error(source, comment, (Exception)ex.ExceptionObject);
            EPTelemetry.Instance.PostUnhandledException(ex, telemetryType, comment.ToString());
        }

        public static void Fatal(this ILog logger, Type source, object comment, Exception ex, Enum telemetryType)
        {
            logger.Fatal(source, comment, ex);
            EPTelemetry.Instance.PostException(ex, telemetryType, comment.ToString());
        }
    }

    /// <summary>
    /// Holds one telemetry record; each posting method decides what the generic fields hold, and
    /// EPTelemetryHelper.BuildTelemetryRequest turns the record into a request.
    /// </summary>
    public class TelemetryData
    {
        public TelemetryData(Enum type)
        {
            this.type = type;
        }

        public Enum type
        {
            get;
            set;
        }

        public string ck { get; set; }
        public string metaData1 { get; set; }
        public string metaData2 { get; set; }
        public string strField6 { get; set; }
        public string strField7 { get; set; }
        public string strField8 { get; set; }
        public string strField9 { get; set; }
        public string strField10 { get; set; }
        public int intField2 { get; set; }
        public int intField3 { get; set; }
        public int intField4 { get; set; }
        public int intField5 { get; set; }
        public int intField6 { get; set; }
        public int intField7 { get; set; }
        public int intField8 { get; set; }
        public int intField9 { get; set; }
        public int intField10 { get; set; }
    }
}
