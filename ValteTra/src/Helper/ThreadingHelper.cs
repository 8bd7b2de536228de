/*
 * Builds, configures and starts a thread in one call, so code run on it formats and parses numbers
 * and dates the same way on every machine.
 */
using System.Globalization;
using System.Threading;

namespace ValteTra.Helper
{
    public static class ThreadingHelper
    {
        /// <summary>
        /// Starts a thread whose culture and UI culture are invariant.
        /// </summary>
        public static Thread StartInvariantCultureThread(ThreadStart start, ThreadPriority priority, bool isBackground)
        {
            // All properties are set before Start. IsBackground set to true lets the process exit
            // without waiting for the thread.
            var thread = new Thread(start)
            {
                Priority = priority,
                IsBackground = isBackground,
                CurrentCulture = CultureInfo.InvariantCulture,
                CurrentUICulture = CultureInfo.InvariantCulture
            };
            thread.Start();
            return thread;
        }
    }
}
