/*
 * Writes log records to a local file through a single background writer thread. Log, LogMsg and
 * LogException only append a record to _logBuffer under a lock and signal _writeEvent. The writer
 * thread wakes, resets the event and writes every buffered record to the end of the file, opening
 * the file once per record. Configure must run before logging: it stores the settings, zips away
 * an oversized old file, creates the buffer and events and starts the thread. StopLogging signals
 * the exit event, and the thread makes one last flush before it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using ValteTra.Core;

namespace ValteTra.Helper.Log
{
    public sealed class LegacyLogHelper : LoggerBase
    {
        private const int DefaultTimeout = 5000;

        private LogDestination _destination;
        private LogLevel _severity;
        private string _logFilePath;
        private Thread _logWriterThread;
        private ManualResetEvent _writeEvent;
        private ManualResetEvent _exitWriteThreadEvent;
        /// <summary>
        /// Shared by the logging threads and the writer. Every access is made under
        /// lock(_logFilePath), the path string set by Configure.
        /// </summary>
        private List<LegacyLogMessage> _logBuffer;

        /// <summary>
        /// Size in megabytes at or above which the existing log file is compressed when Configure
        /// runs.
        /// </summary>
        private long _sizeLimitInMB;

        #region Ctor

        public LegacyLogHelper(string logFilePath, LogLevel severity)
        {
            Configure(logFilePath, severity);
        }

        #endregion

        #region Public Methods


        public void Configure(string logFilePath, LogLevel severity, LogDestination destination = LogDestination.LocalFile,
            long sizeLimitInMb = 20)
        {
            _destination = destination;
            _severity = severity;
            _logFilePath = Path.GetFullPath(logFilePath);
            _sizeLimitInMB = sizeLimitInMb;

            // Runs before the Console check, so an oversized file is rotated whatever the
            // destination.
            CompressLogFile();

            if (_destination == LogDestination.Console)
            {
                // With Console no buffer, event or thread is created, and the logging methods
                // return at their destination check, so nothing is written anywhere.
                return;  //Whoops, nothing to do
            }

            if (File.Exists(_logFilePath))
            {
                // Stamps the existing file's creation time with the current time.
                File.SetCreationTime(_logFilePath, DateTime.Now);
            }

            lock (_logFilePath)
            {
                _logBuffer = new List<LegacyLogMessage>();
            }

            // Start a background thread which will handle writing into the trace logs
            _writeEvent = new ManualResetEvent(false);

            // The write event must exist before the thread starts, because the drainer waits on it
            // straight away.
            ReinitWriteThread();
        }

        /// <summary>
        /// Please make sure there will be no usage of Tracer after this call
        /// </summary>
        public void StopLogging()
        {
            // If no thread was ever started, or the thread has already ended, there is nothing to
            // stop.
            if (_logWriterThread == null || !_logWriterThread.IsAlive)
            {
                return;
            }
            // First set the exit event, so that the write thread would start exiting
            _exitWriteThreadEvent.Set();

            // wait for the thread exit, in until timeout
            _logWriterThread.Join(DefaultTimeout);

        }

        public void LogException(LogLevel level, Exception e)
        {

            if (_destination == LogDestination.Console || level < _severity || e == null)
            {
                //Skip - Logging is disabled, severity level was too low, or we were given nothing to log.
                return;
            }

            lock (_logFilePath)
            {
                // The stack trace is captured here, on the logging thread, because the writer
                // thread formats the record later.
                _logBuffer.Add(new LegacyLogMessage
                {
                    MsgType = LegacyLogMessage.MessageType.Exception,
                    Time = DateTime.Now,
                    Level = level,
                    ExceptionObject = e,
                    ExceptionStackTrace = Environment.StackTrace,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                });

                _writeEvent.Set();
            }
        }

        public void Log(LogLevel level, Type source, string format, params object[] args)
        {
            // Records are dropped while the writer thread is not running, for example after
            // StopLogging, so the buffer does not grow with no one reading it.
            if (_destination == LogDestination.Console || level < _severity || string.IsNullOrEmpty(format) ||
                 _logWriterThread  == null || !_logWriterThread.IsAlive)
            {
                return;
            }

            // The event is set inside the lock, together with the record. The writer resets the
            // event before it takes the lock, so a record added during a flush leaves the event
            // set and causes another pass.
            lock (_logFilePath)
            {
                _logBuffer.Add(new LegacyLogMessage
                {
                    MsgType = LegacyLogMessage.MessageType.LogLine,
                    Time = DateTime.Now,
                    Args = args,
                    Format = format,
                    Level = level,
                    Source = source,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                });

                _writeEvent.Set();
            }
        }

        public void LogMsg(LogLevel level, Type source, object message)
        {
            if (_destination == LogDestination.Console || level < _severity || message == null ||
                _logWriterThread == null || !_logWriterThread.IsAlive)
            {
                return;
            }

            lock (_logFilePath)
            {
                // The message is turned into text now, so later changes to the object do not show
                // in the log.
                _logBuffer.Add(new LegacyLogMessage
                {
                    MsgType = LegacyLogMessage.MessageType.LogLine,
                    Time = DateTime.Now,
                    Format = message.ToString(),
                    Level = level,
                    Source = source,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                });

                _writeEvent.Set();
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower. Example: "W" becomes "w" and maps to Warn,
        /// while null, empty or unknown text maps to Info.
        /// </summary>
        public static LogLevel FromStringToLogLevel(string type)
        {
            // default value 
            if (string.IsNullOrEmpty(type))
            {
                return LogLevel.Info;
            }

            switch (type.ToLower())
            {
                case "error":
                case "e": return LogLevel.Error;
                case "warning":
                case "w": return LogLevel.Warn;
                case "info":
                case "verbose":
                case "i":
                case "v":
                    return LogLevel.Info;
                case "debug":
                case "d":
                    return LogLevel.Debug;
                default:
                    return LogLevel.Info;
            }
        }

        /// <summary>
        /// Swallows every exception from the action. The writer thread uses it so that a failed
        /// flush does not end the thread.
        /// </summary>
        public static void ExecuteAnyway(Action a)
        {
            try
            {
                a.Invoke();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        #endregion

        #region Public Overridden Function

        public override void WriteLog(Type source, LogLevel level, object message)
        {
            LogMsg(level, source, message);
        }

        /// <summary>
        /// Only the exception is recorded; the source and the message are not passed on.
        /// </summary>
        public override void WriteLog(Type source, LogLevel level, object message, Exception ex)
        {
            LogException(level, ex);
        }

        public override void WriteLog(Type source, LogLevel level, string format, params object[] args)
        {
            Log(level, source, format, args);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Compares the file size in megabytes to the limit. Example with a 20 MB limit: 20,971,520
        /// bytes converts to 20.0, which is not below 20. The file is therefore moved into a new
        /// directory named after the file path plus the current time, the directory is zipped
        /// beside the log, and the directory is deleted. The next write starts a new file.
        /// </summary>
        private void CompressLogFile()
        {
            var latestLog = _logFilePath;

            if (!File.Exists(latestLog))
                return;

            var logFileInfo = new FileInfo(latestLog);

            if (ConvertBytesToMegabytes(logFileInfo.Length) < this._sizeLimitInMB)
                return;

            var tempDirName = $"{latestLog} {DateTime.Now:dd-MM-yy HH-mm-ss}";

            var tempDirectory = Directory.CreateDirectory(Path.Combine(logFileInfo.DirectoryName, tempDirName));
            File.Move(latestLog, Path.Combine(tempDirectory.FullName, logFileInfo.Name));

            ZipFile.CreateFromDirectory(tempDirectory.FullName, tempDirectory.FullName + ".zip",
                    CompressionLevel.Optimal, false);
            Directory.Delete(tempDirectory.FullName, true);
        }

        /// <summary>
        /// Divides by 1024 twice in single-precision arithmetic, so the result is approximate for
        /// large files.
        /// </summary>
        private static Double ConvertBytesToMegabytes(long bytes)
        {
            return bytes / 1024f / 1024f;
        }

        /// <summary>
        /// Signals any previous writer to exit and, if it is still alive, waits a fixed 500 ms
        /// instead of joining it. The new thread runs in the background at below-normal priority,
        /// so it does not keep the process alive. The method returns only once the thread reports
        /// that it is alive.
        /// </summary>
        private void ReinitWriteThread()
        {
            // lets cancel anyone
            _exitWriteThreadEvent?.Set();

            // stop the current if any
            if (_logWriterThread != null && _logWriterThread.IsAlive)
            {
                Thread.Sleep(500);
            }

            _exitWriteThreadEvent = new ManualResetEvent(false);

            // Start a background thread which will handle writing into the trace logs
            _logWriterThread = new Thread(LogQueueDrainerThread)
            {
                Priority = ThreadPriority.BelowNormal,
                IsBackground = true
            };

            _logWriterThread.Start();

            while (!_logWriterThread.IsAlive)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// WaitAny has no timeout here, so its result never equals WaitTimeout and the loop ends
        /// only through the exit break.
        /// </summary>
        private void LogQueueDrainerThread()
        {
            // Blocks until a write or the exit is signalled.
            while (WaitHandle.WaitAny(new WaitHandle[] { _writeEvent, _exitWriteThreadEvent }) != WaitHandle.WaitTimeout)
            {
                // If we got the exit signal - just flush and exit
                if (_exitWriteThreadEvent.WaitOne(0))
                {
                    // Breaking skips this pass's flush; the flush after the loop still drains the
                    // buffer.
                    break;
                }

                //Reset the write event so we don't spin needlessly
                _writeEvent.Reset();

                // Contents we captured in a local buffer - so that trace statements 
                // from other threads don't need wait for I/O
                ExecuteAnyway(FlushLogContents);
            }

            // One final flush to empty the contents of the buffer
            ExecuteAnyway(FlushLogContents);
        }

        /// <summary>
        /// The buffer is written and cleared while the same lock the loggers take is held, so
        /// logging threads wait until the file I/O finishes. The clear in finally also drops the
        /// remaining records if formatting one of them throws.
        /// </summary>
        private void FlushLogContents()
        {
            lock (_logFilePath)
            {
                try
                {
                    foreach (var message in _logBuffer)
                    {
                        this.WriteLogMessage(message.ToString());
                    }
                }
                finally
                {
                    _logBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Opens, appends to and closes the file for each record. ReadWrite sharing lets other
        /// processes read or write the file meanwhile. Any I/O error is swallowed, and that record
        /// is lost.
        /// </summary>
        private void WriteLogMessage(string messageContent)
        {
            var toWrite = Encoding.UTF8.GetBytes(messageContent);
            try
            {
                using (var fileStream = new FileStream(_logFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    fileStream.Seek(0, SeekOrigin.End); //Make sure we append to end of file if it was there
                    fileStream.Write(toWrite, 0, toWrite.Length);
                    fileStream.Flush();
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
