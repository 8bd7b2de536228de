using System;
using System.IO;

namespace SBASignatureUpdater.Helpers
{
    public class LogHelper
    {
        #region Properties

        private string _logPath;

        private string[] _logData;

        private int _currentLine = -1;

        #endregion

        #region Construction

        public LogHelper(string logPath)
        {
            _logPath = logPath;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Attempts to read the next line from the current log file. 
        /// On the first call the position is moved past the existing log content.
        /// </summary>
        /// <returns>Returns the next line from the log file.</returns>
        public string ReadLine()
        {
            // Reloads the whole file on the first call and whenever all cached lines have been
            // returned.
            if (_currentLine == -1 || _currentLine >= _logData.Length)
            {
                // Replenish the log data
                ResetLog();
            }

            // After the first load the position is at the end of the file, so only lines added
            // later are returned.
            if (_currentLine >= 0 && _currentLine < _logData.Length)
            {
                return _logData[_currentLine++];
            }

            // Null means no new line yet, or the file is missing or unreadable.
            return null;
        }

        #endregion

        #region Private methods 

        /// <summary>
        /// Reads all line form the log file
        /// </summary>
        private void ResetLog()
        {
            try
            {
                if (File.Exists(_logPath))
                {
                    _logData = File.ReadAllLines(_logPath);

                    // If the file was recreated set the current line to the last line of the file
                    if (_currentLine == -1 || _logData.Length < _currentLine)
                    {
                        // On the first read this skips old content; if the file got shorter it was
                        // replaced, so reading restarts at its current end.
                        _currentLine = _logData.Length;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion
    }
}
