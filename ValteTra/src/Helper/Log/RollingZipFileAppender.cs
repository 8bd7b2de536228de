/*
 * Rolling file appender that, before each append, deletes zip archives older than LogCycleTime
 * days. It then zips every rolled backup of the current log and deletes the backup. Both steps run
 * under one static lock shared by all instances, and a failure in either is reported to the
 * console and to an error file under LOG_DIR.
 */
using ValteTra.Helper;
using log4net.Appender;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteTra.Helper.Log
{
    public class RollingZipFileAppender : RollingFileAppender
    {
        /// <summary>
        /// The field is static, so one retention period in days, 30 by default, applies to every
        /// instance.
        /// </summary>
        internal static int LogCycleTime
        {
            get { return _logCycleTime; }
            set { _logCycleTime = value; }
        }
        private static int _logCycleTime = 30;
        private static object _lock = new object();
        private const string DATETIME_FILE_FORMAT = "dd-MM-yyyy-HH-mm-ss-fff";
        /// <summary>
        /// The file name is inserted unescaped, so the dots match any character. For app.log the
        /// regex ^app.log.\d+$ matches the backups app.log.1 and app.log.12.
        /// </summary>
        private const string REGEX_FORMAT_FILE = @"^{0}.\d+$";
        private const string REGEX_FORMAT_ARCHIVE = @"^{0}_\d{{2}}-\d{{2}}-\d{{4}}-\d{{2}}-\d{{2}}-\d{{2}}-\d{{3}}.zip$";

        private const string LOG_DIR = @"%ProgramData%\CheckPoint\Logs";
        private const string FILE_NAME_ERROR = "ArchiveLogsError.log";

        private Regex _regexFile;
        private Regex _regexArchive;

        protected override void AdjustFileBeforeAppend()
        {
            // The base call may roll the current file into numbered backups, which the archiving
            // step below then picks up.
            base.AdjustFileBeforeAppend();
            lock (_lock)
            {
                CleanArchiveFiles(File);
                ArchiveLogFiles(File);
            }
        }

        internal void ArchiveLogFiles(string file)
        {
            // Built once per appender instance, so after File changes it still matches backups of
            // the first name.
            if (_regexFile == null)
            {
                _regexFile = new Regex(String.Format(REGEX_FORMAT_FILE, Path.GetFileName(file)));
            }

            string directoryPath = Path.GetDirectoryName(file);
            var candidateLogs = Directory.GetFiles(directoryPath).Where(path => _regexFile.IsMatch(Path.GetFileName(path)));
            foreach (var candidateLog in candidateLogs)
                try
                {
                    // Cuts at the first '.' of the file name. A name already taken in the same
                    // millisecond throws, and the log stays for the next archiving.
                    string entryName = candidateLog.Substring(0, candidateLog.IndexOf('.', directoryPath.Length)) + "_" + DateTime.Now.ToString(DATETIME_FILE_FORMAT);
                    using (var archive = new ZipArchive(new FileStream(entryName + ".zip", FileMode.CreateNew), ZipArchiveMode.Create))
                    {
                        // Each zip holds the backup as one entry named after the zip with a .log
                        // extension, such as app_<timestamp>.log. The backup is deleted only after
                        // the zip has been written.
                        archive.CreateEntryFromFile(candidateLog, Path.GetFileName(entryName) + ".log");
                    }
                    System.IO.File.Delete(candidateLog);
                }
                catch (Exception ex)
                {
                    LogException(ex, "An exception occurred during the archiving of log files");
                }
        }

        private static void LogException(Exception ex, string msg)
        {
            string exception = "[" + DateTime.Now.ToString("u") + "]" + " [" + Process.GetCurrentProcess().ProcessName + "] " + msg + " - exception=" + ex.ToString();
            Console.WriteLine(exception ?? "");
            System.IO.File.AppendAllText(Environment.ExpandEnvironmentVariables(Path.Combine(LOG_DIR, FILE_NAME_ERROR)), exception);
        }

        internal void CleanArchiveFiles(string file)
        {
            if (_regexArchive == null)
            {
                // Uses the name without its extension, so app.log gives ^app_<timestamp>.zip$ with
                // the timestamp in DATETIME_FILE_FORMAT shape.
                _regexArchive = new Regex(String.Format(REGEX_FORMAT_ARCHIVE, Path.GetFileNameWithoutExtension(file)));
            }
            // The try encloses the whole loop, so one archive name that fails to parse stops the
            // remaining deletions until the next append.
            try
            {
                string directoryPath = Path.GetDirectoryName(file);
                var archiveFiles = Directory.GetFiles(directoryPath).Where(path => _regexArchive.IsMatch(Path.GetFileName(path)));
                foreach (var archiveFile in archiveFiles)
                {
                    Regex timestampRegex = new Regex(@"\d{2}-\d{2}-\d{4}-\d{2}-\d{2}-\d{2}-\d{3}");
                    var timeFromFileName = timestampRegex.Match(archiveFile).ToString();
                    var timeFromFileNameToDateTime = DateTime.ParseExact(timeFromFileName, DATETIME_FILE_FORMAT, CultureInfo.InvariantCulture);
                    // An archive is deleted once the time in its name is more than LogCycleTime
                    // days in the past. With 30, an archive written 31 days ago is removed.
                    if ((DateTime.Now-timeFromFileNameToDateTime).TotalDays > _logCycleTime)
                    {
                        System.IO.File.Delete(archiveFile);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "An exception occurred during the deletion of archive files");
            }
        }
    }
}
