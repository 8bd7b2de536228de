/*
 * Handles an unhandled exception in three ways and then ends the process. It appends a text report
 * to a crash log, writes the report to the Windows Application event log and writes a full-memory
 * minidump. After writing a dump it prunes the dump directory. The steps run in that order inside
 * one try block, so a failure in any step is logged and the later steps are skipped. The process
 * is ended on every path: by Environment.Exit when a debugger is attached, otherwise by
 * Environment.FailFast.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using ValteTra.Helper.Log;
using ValteTra.NativeCode;

namespace ValteTra.Helper.FailureHandling
{
    public class UnhandledExceptionHelper
    {
        private static Type _source = typeof(UnhandledExceptionHelper);

        /// <summary>
        /// Only digits and hyphens, so the timestamp can sit inside a file name; colons are not
        /// allowed in Windows file names.
        /// </summary>
        public const string timeFormatStringFsSafe = "dd-MM-yyyy-HH-mm-ss-fff";

        /// <summary>
        /// Number of newest .dmp files that CleanDumpDirectory keeps in a directory.
        /// </summary>
        private const int maxDumpNum = 3;

        /// <summary>
        /// Keys in Exception.Data read by GetStackTrace, GetExceptionDescription and
        /// IsNativeException; an entry under a key takes the place of the exception's own value.
        /// </summary>
        private static string stackTraceKey = "Stack";

        private static string exceptionDescriptionKey = "ExceptionDescription";

        private static string nativeExceptionKey = "NativeException";

        private enum DUMP_TYPE
        {
            SMALL = 1,
            FULL = 2
        }

        /// <summary>
        /// ExceptionObject is cast to Exception, so a non-Exception object would throw before the
        /// try block. The crash log goes to dataDir as the application name plus .txt, and the
        /// application name also serves as the event log source.
        /// </summary>
        public static void HandleUnhandledException(UnhandledExceptionEventArgs e, string dataDir, string application)
        {
            var ex = (Exception)e.ExceptionObject;
            string crashContent = null;
            try
            {
                crashContent = GetCrashContent(ex, e.IsTerminating);

                WriteCrashLog(Path.Combine(dataDir, string.Format("{0}{1}", application, ".txt")), crashContent, ex);

                WriteCrashEventLog(application, crashContent);

                WriteCrashDump(dataDir);
            }
            catch (Exception e2)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred in HandleUnhandledException - Exception={0}", e2.ToString());
            }

            // Reached even when the try block failed. crashContent can then be null, and it is
            // still passed as the FailFast message.
            WriteCrashEventLogAndExit(crashContent, ex);
        }

        /// <summary>
        /// Builds a CRLF-separated report of the local time in the "u" pattern, the HResult, the
        /// terminating flag and the full ex.ToString(), which includes inner exceptions and stack
        /// traces.
        /// </summary>
        public static string GetCrashContent(Exception ex, bool isTerminating)
        {
            return string.Format("Time: {0}\r\nHResult: {1}\r\nIs Terminating: {2}\r\nException: {3}\r\n",
                DateTime.Now.ToString("u"),
                ex.HResult,
                isTerminating,
                ex.ToString());
        }

        /// <summary>
        /// Returns the string stored under the "Stack" key when present, otherwise the exception's
        /// own StackTrace, which can be null for an exception that was never thrown.
        /// </summary>
        public static string GetStackTrace(Exception ex)
        {
            if (!ex.Data.Contains(stackTraceKey))
            {
                return ex.StackTrace;
            }
            else
            {
                return ex.Data[stackTraceKey].ToString();
            }
        }

        /// <summary>
        /// Falls back to the short type name, for example "NullReferenceException", when no
        /// description is stored.
        /// </summary>
        public static string GetExceptionDescription(Exception ex)
        {
            if (!ex.Data.Contains(exceptionDescriptionKey))
            {
                return ex.GetType().Name;
            }
            else
            {
                return ex.Data[exceptionDescriptionKey].ToString();
            }
        }

        /// <summary>
        /// Only the key's presence counts; its stored value is ignored.
        /// </summary>
        public static bool IsNativeException(Exception ex)
        {
            return ex.Data.Contains(nativeExceptionKey);
        }

        /// <summary>
        /// Opens with append set to true, so reports accumulate in one file and the file is created
        /// if missing. A null or whitespace path or content writes nothing.
        /// </summary>
        public static void WriteCrashLog(string path, string crashContent, Exception ex)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(crashContent)) return;

            using (var outFile = new StreamWriter(path, true))
            {
                outFile.Write(crashContent);
            }
        }

        /// <summary>
        /// A null or empty source becomes "UnhandledException". A missing source is registered
        /// under the Application log before the entry is written as an Error with event id 1000.
        /// </summary>
        public static void WriteCrashEventLog(string eventLogSource, string crashContent)
        {
            if (crashContent == null) return;
            if (string.IsNullOrEmpty(eventLogSource)) eventLogSource = "UnhandledException";
            if (!EventLog.SourceExists(eventLogSource))
            {
                EventLog.CreateEventSource(eventLogSource, "Application");
            }

            EventLog.WriteEntry(eventLogSource, string.Format("{0} crashed with the following message: '{1}'", eventLogSource, crashContent), EventLogEntryType.Error, 1000);
        }

        /// <summary>
        /// The dump is written before cleanup, so the new file is counted among the newest ones
        /// kept.
        /// </summary>
        public static void WriteCrashDump(string dir)
        {
            var path = GetPathForDump(dir);
            MiniDumpHelper.WriteDump(path, GetDumpType());
            CleanDumpDirectory(Path.GetDirectoryName(path));
        }

        /// <summary>
        /// Falls back to %TEMP% and creates the directory if needed. The name is the process name,
        /// an underscore, a local timestamp in timeFormatStringFsSafe and then .dmp.
        /// </summary>
        public static string GetPathForDump(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                dir = Environment.ExpandEnvironmentVariables("%TEMP%");
            }

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return Path.Combine(dir, Process.GetCurrentProcess().ProcessName + "_" + DateTime.UtcNow.ToLocalTime().ToString(timeFormatStringFsSafe) + ".dmp");
        }

        /// <summary>
        /// Sorts top-level .dmp files newest first by LastWriteTime, then deletes files that are
        /// empty, older than one month or ranked past maxDumpNum. For example, five recent
        /// non-empty dumps lose the fourth and fifth newest.
        /// </summary>
        public static void CleanDumpDirectory(string dir)
        {
            var allFiles = Directory.GetFiles(dir, "*.dmp", SearchOption.TopDirectoryOnly).OrderByDescending(file => new FileInfo(file).LastWriteTime);
            var index = 1;

            foreach (string file in allFiles)
            {
                var fi = new FileInfo(file);

                // index grows for deleted files too, so an empty or stale file still uses up one
                // of the three kept slots.
                if (fi.Length == 0 || fi.LastWriteTime < DateTime.Now.AddMonths(-1) || index > maxDumpNum)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is logged and skipped, and the loop goes
                        // on with the rest.
                        CallbackLogManager.Instance.ErrorFormat(_source, "Could not delete dump {0} : {1}", file, ex.ToString());
                    }
                }
                ++index;
            }
        }

        /// <summary>
        /// Full process memory plus handle, thread, unloaded-module, memory-info, auxiliary-state
        /// and token data. IgnoreInaccessibleMemory lets the dump go on past unreadable regions.
        /// </summary>
        public static MINIDUMP_TYPE GetDumpType()
        {
            return (MINIDUMP_TYPE.WithFullMemory |
                             MINIDUMP_TYPE.WithHandleData |
                             MINIDUMP_TYPE.WithUnloadedModules |
                             MINIDUMP_TYPE.WithProcessThreadData |
                             MINIDUMP_TYPE.WithFullMemoryInfo |
                             MINIDUMP_TYPE.WithThreadInfo |
                             MINIDUMP_TYPE.WithFullAuxiliaryState |
                             MINIDUMP_TYPE.IgnoreInaccessibleMemory |
                             MINIDUMP_TYPE.WithTokenInformation);
        }

        /// <summary>
        /// With a debugger attached, the process exits with code -1. Otherwise FailFast ends it
        /// immediately and records crashContent and ex, without running finally blocks or
        /// finalizers.
        /// </summary>
        public static void WriteCrashEventLogAndExit(string crashContent, Exception ex)
        {
            if (Debugger.IsAttached)
            {
                Environment.Exit(-1);
            }
            else
            {
                Environment.FailFast(crashContent, ex);
            }
        }
    }
}
