using System;
using System.Threading.Tasks;

namespace SBASignatureUpdater.Helpers
{
    public class ConsoleHelper
    {
        #region Private constants 

        /// <summary>
        /// Cycled to show one, two and three dots in turn.
        /// </summary>
        private readonly string[] _animationChars = new string[] { ".", "..", "..." };

        /// <summary>
        /// Trailing padding that overwrites leftover characters when a shorter line is drawn over a
        /// longer one.
        /// </summary>
        private const string _blanks = "          ";

        #endregion

        #region Private Members

        private object _lock = new object();

        private Task _animationTask;

        private bool _cancelling;

        private string _currentMessage;

        #endregion

        #region Public methods

        /// <summary>
        /// Prints the given message to console with an illusion of animation.
        /// </summary>
        /// <param name="message">The message to print.</param>
        public void DisplayInProgressMessage(string message)
        {
            lock (_lock)
            {
                // Ends any running animation and prints its line before a new one begins, so only
                // one animation task writes at a time.
                SetStatusForCurrentOperation();
                _currentMessage = message;
                _animationTask = new Task(() => DisplayMessageWithAnimation(message));
                _animationTask.Start();
                System.Threading.Thread.Sleep(50); // Gives the task some time to start running
            }    
        }

        /// <summary>
        /// Prints the given message to console
        /// </summary>
        /// <param name="message">The message to print.</param>
        public void DisplayMessage(string message)
        {
            lock (_lock)
            {
                // Stops the animation first so the message does not mix with dots printed by the
                // animation task.
                SetStatusForCurrentOperation();
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Sets the 'Current Activity' status for the last displayed message and stops its animation.
        /// </summary>
        /// <param name="status">The status to be added to the last displayed message.</param>
        public void SetStatusForCurrentOperation(string status = null)
        {
            lock (_lock)
            {
                // Stopping the animation before writing keeps it from redrawing over the status
                // line.
                StopCurrentOperation();
                if (!string.IsNullOrEmpty(_currentMessage))
                {
                    if (!string.IsNullOrEmpty(status))
                    {
                        // The status is lower-cased, e.g. "Updating AV: success" for a status of
                        // "SUCCESS".
                        Console.WriteLine("{0}: {1}", _currentMessage, status.ToLower() + _blanks);
                    }

                    else
                    {
                        Console.WriteLine("{0} {1}", _currentMessage, _blanks);
                    }

                    // Cleared so a later call does not print the same message twice.
                    _currentMessage = null;
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Prints the given message to console with 'progress' animation.
        /// </summary>
        /// <param name="message">The message to print.</param>
        private void DisplayMessageWithAnimation(string message)
        {
            while (!_cancelling)
            {
                foreach (var s in _animationChars)
                {
                    // The carriage return puts the cursor back at the line start, so each frame
                    // overwrites the previous one.
                    Console.Write("{0}{1}\r", message, s + _blanks);
                    // Each frame shows for 500 ms, so cancelling may take up to half a second.
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Cancels the current animation, enables 'writing' of a new message.
        /// </summary>
        private void StopCurrentOperation()
        {
            if (_animationTask != null && !_animationTask.IsCompleted)
            {
                // The flag is read by the animation loop; Wait blocks until that loop sees it and
                // exits.
                _cancelling = true;
                _animationTask.Wait();
                _animationTask = null;
                _cancelling = false;
            }
        }

        #endregion
    }
}
