/*
 * Starts a signature update by sending a custom command to a Windows service. It then waits for
 * the updater process, found by the executable path stored in the registry, and follows the
 * updater log, turning recognised lines into console progress messages. `IsUpdaterRunning` stores
 * the found process in `_updaterProcess`, which `ParseUpdaterLog` later reads. `ConsoleHelper`
 * keeps the animated "current" message that each new output ends.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;
using ValteTra.Helper;
using SBASignatureUpdater.Helpers;

namespace SBASignatureUpdater.Workers
{
    class UpdaterWorker : IWorker
    {
        #region Private constants 

        /// <summary>
        /// The lookbehind drops the prefix, and the match stops at the first hyphen, so "Starting
        /// update for product: AV - x" yields "AV " and then "AV" after trimming.
        /// </summary>
        private const string _productUpdateStartRegex = @"(?<=Starting update for product: )([^-]*)";

        /// <summary>
        /// Takes everything after the prefix to the end of the line as the status text.
        /// </summary>
        private const string _productUpdateStopRegex = @"(?<=Product update finished with status: ).*";

        /// <summary>
        /// Captures the exit code text up to any hyphen; `ParseLogLine` compares the trimmed result
        /// with "SUCCESS".
        /// </summary>
        private const string _updateFinishedRegex = @"(?<=Updater Exiting with error code: )([^-]*)";
        
        private const string _updaterLogPath = @"%ProgramData%\CheckPoint\Logs\Updater.log";

        private const string _TEServiceName = "TESvc";

        private const int _commandStartUpdate = 160;

        /// <summary>
        /// Idle limit for `ParseUpdaterLog`; the clock restarts whenever a non-empty line is read.
        /// </summary>
        private const int _activityTimeoutMinutes = 10;

        private const int _processStartTimeoutMinutes = 2;

        #endregion

        #region Properties

        /// <summary>
        /// Must be non-null before `ParseUpdaterLog` runs; `Run` only parses after `RunUpdater` has
        /// confirmed the process exists.
        /// </summary>
        private Process _updaterProcess;

        private ConsoleHelper _consoleHelper;

        private LogHelper _logHelper;

        #endregion

        #region Construction

        public UpdaterWorker()
        {
            _consoleHelper = new ConsoleHelper();
            _logHelper = new LogHelper(Environment.ExpandEnvironmentVariables(_updaterLogPath));
        }

        #endregion

        #region Public Methods
        
        public void Run()
        {
            _consoleHelper.DisplayInProgressMessage("Initializing");

            // An updater that is already running is detected within 15 seconds, and no second
            // update is started.
            if (IsUpdaterRunning(TimeSpan.FromSeconds(15)))
            {
                // If there is already an update in progress
                _consoleHelper.DisplayMessage("SBA update is currently in progress. Please retry in several minutes.");
                return;
            }

            if (RunUpdater())
            {
                // Start parsing the updater log
                ParseUpdaterLog();
            }
        }

        #endregion
        
        #region Private methods

        /// <summary>
        /// Polls every 100 ms and returns true at the first process found for the updater path,
        /// keeping it in `_updaterProcess`; it returns false once `timeout` elapses with none
        /// found.
        /// </summary>
        private bool IsUpdaterRunning(TimeSpan timeout)
        {
            var startTime = DateTime.Now;

            while (DateTime.Now - startTime < timeout)
            {
                _updaterProcess = Paths.UpdaterPath.GetProcessByPath().SafeElementAt(0);
                if (_updaterProcess != null)
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            return false;
        }

        private bool RunUpdater()
        {
            _consoleHelper.DisplayInProgressMessage("Running SBA signature updater, please wait");

            try
            {
                // Short-circuit evaluation means the two-minute wait for the process happens only
                // if the service command was sent.
                if (StartUpdater() && IsUpdaterRunning(TimeSpan.FromMinutes(_processStartTimeoutMinutes)))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Errors from the wait, such as a missing updater path, end up here.
                _consoleHelper.DisplayMessage(string.Format("Could not start the updater process. Error: {0}", e.Message));
            }
                       
            return false;
        }

        private bool StartUpdater()
        {
            try
            {
                ServiceController controller = new ServiceController(_TEServiceName);

                // Any failure, for example the service not existing, is caught below and reported,
                // returning false.
                controller.ExecuteCommand(_commandStartUpdate);
                return true;
            }
            catch 
            {
                _consoleHelper.DisplayMessage("Could not start the updater process, please make sure the ThreatEmulation blade is up and running.");
            }

            return false;
        }

        private void ParseUpdaterLog()
        {
            var startTime = DateTime.Now;

            // Start reading the updater log content until it is needed
            while (DateTime.Now - startTime < TimeSpan.FromMinutes(_activityTimeoutMinutes))
            {
                // `LogHelper` skips the lines already in the log on its first read, so only lines
                // written after this point are parsed.
                var line = _logHelper.ReadLine();
                if (!String.IsNullOrEmpty(line))
                {
                    ParseLogLine(line);
                    startTime = DateTime.Now;
                }
                else
                {
                    // Sleeps only when nothing was read, so a backlog of lines is drained without
                    // delay.
                    Thread.Sleep(1000);
                }
                
                // Once the updater has exited, reading continues for five more seconds, so the
                // final log lines can still be shown.
                if (_updaterProcess.HasExited && DateTime.Now - _updaterProcess.ExitTime > TimeSpan.FromSeconds(5))
                {
                    break;
                }
            }
        }

        private void ParseLogLine(string line)
        {
            string value;

            // Patterns are tried in order, and the first match wins; a line matching none is
            // ignored.
            if (IsStartProductUpdate(line, out value))
            {
                _consoleHelper.DisplayInProgressMessage(string.Format("Updating {0}", value));

                return;
            }

            if (IsStopProductUpdate(line, out value))
            {
                // Prints the status beside the last "Updating" message and stops its animation.
                _consoleHelper.SetStatusForCurrentOperation(value);

                return;
            }

            if (IsUpdateFinished(line, out value))
            {
                // Exact, case-sensitive comparison; any other code, such as "1", reports errors.
                if (value == "SUCCESS")
                {
                    _consoleHelper.DisplayMessage("\r\nSignatures update completed succesfully.");
                }

                else
                {
                    _consoleHelper.DisplayMessage("\r\nSignatures update completed with errors.");
                }
            }
        }

        private bool IsStartProductUpdate(string data, out string productName)
        {
            return GetMatch(data, _productUpdateStartRegex, out productName);
        }

        private bool IsStopProductUpdate(string data, out string status)
        {
            return GetMatch(data, _productUpdateStopRegex, out status);
        }

        private bool IsUpdateFinished(string data, out string status)
        {
            return GetMatch(data, _updateFinishedRegex, out status);
        }

        private bool GetMatch(string data, string pattern, out string value)
        {
            value = null;
        
            var match = Regex.Match(data, pattern);

            if (match.Success)
            {
                // Because of the lookbehind, `match.Value` already excludes the prefix; trimming
                // removes spaces left before a hyphen.
                value = match.Value.Trim();
                
                return true;
            }

            return false;
        }

        #endregion
    }
}
