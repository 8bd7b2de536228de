/*
 * Keeps telemetry requests that failed with a network I/O error in a per-process SQLite database
 * and retries them from a scheduled task. The constructor opens the database and schedules
 * TelemetryTask hourly, passing itself as the task state. Each run first trims the table with
 * PurgeTelemetry and then resends a limited batch with RetryPostAllStoredTelemetryMessages.
 */
namespace Telemetry.OfflineTelemetry
{
    using System;
    using System.Diagnostics;
    using ValteTra.Core;
    using ValteTra.Helper;
    using ValteTra.Helper.Log;
    using ValteTra.Helper.Tasks;
    using Telemetry.Core;

    internal class PersistentTelemetry
    {
        internal static readonly ILog logger = CallbackLogManager.Instance;
        internal static readonly Type source = typeof(PersistentTelemetry);
        private static readonly int MaxNumberOfOfflineMessages = 1000;
        /// <summary>
        /// Per-run retry cap outside verbose mode; verbose mode raises the cap to
        /// MaxNumberOfOfflineMessages, which is also the purge threshold.
        /// </summary>
        private static readonly int MaxNumberOfOfflineMessagesToSend = 10;

        private class TelemetryTask : ScheduledTask
        {
            /// <summary>
            /// A state that is not a PersistentTelemetry makes the run do nothing. Purging comes
            /// first so the table is back within its size limit before the batch is read.
            /// </summary>
            public override void Run(object state)
            {
                PersistentTelemetry callbackObject = state as PersistentTelemetry;
                if (callbackObject != null)
                {
                    callbackObject.PurgeTelemetry();
                    callbackObject.RetryPostAllStoredTelemetryMessages();
                }
            }
        };

        private TelemetryTask _task;
        private readonly TelemetryDB _db;

        /// <summary>
        /// If construction fails, _db stays null and every method logs and returns without work.
        /// _task may also be null, and RemoveAndCancel then has nothing to remove.
        /// </summary>
        public PersistentTelemetry()
        {
            try
            {
                var processName = Process.GetCurrentProcess().ProcessName;
                _db = new TelemetryDB(processName);
                // Runs now and then every hour, up to int.MaxValue times, with this object as the
                // Run state.
                _task = new TelemetryTask()
                {
                    taskName = "Offline Telemetry (hourly)",
                    startsAt = DateTime.Now,
                    occursEach = new TimeSpan(1, 0, 0),
                    occurTimes = int.MaxValue,
                    state = this
                };
                Scheduler.instance.ScheduleTask(_task);
            }
            catch (Exception ex)
            {
                logger.Error(source, "Failed to create Persistent DB", ex);
            }
        }

        public void StoreTelemetryRequest(string msg)
        {
            if (_db == null)
            {
                logger.Error(source, "Failed to create Persistent DB, can't store in the DB");
                return;
            }
            _db.AddTelemetryEntry(msg);
        }

        public void RetryPostAllStoredTelemetryMessages()
        {
            if (_db == null)
            {
                logger.Error(source, "Failed to create Persistent DB, can't read from the DB");
                return;
            }
            // Outside verbose mode at most 10 rows are tried per hourly run, so a large backlog
            // drains over many runs.
            int maxMessagesToRetry = VerboseModeHelper.VerboseModeEnabled() ? MaxNumberOfOfflineMessages : MaxNumberOfOfflineMessagesToSend;
            for (int i = 0; i < maxMessagesToRetry; i++)
            {
                // A cancelled task leaves the loop by throwing OperationCanceledException rather
                // than returning.
                if (_task.Token.IsCancellationRequested)
                {
                    _task.Token.ThrowIfCancellationRequested();
                }

                OfflineTelemetry message = _db.GetTelemetryEntry();
                if (message == null)
                {
                    break;
                }

                var result = EPTelemetryAPI.PostTelemetryString(message.TelemetryEntry);
                // A network I/O failure stops the batch and keeps the row for the next run; any
                // other result, success or not, deletes the row so it is not retried.
                if (result == TelemetryResult.NetIoFailure)
                {
                    break;
                }
                else
                {
                    _db.DeleteTelemetryEntry(message);
                }
            }
        }

        public void RemoveAndCancel()
        {
            if (_task != null)
            {
                Scheduler.instance.RemoveTask(_task, true);
            }
        }

        private void PurgeTelemetry()
        {
            if (_db == null)
            {
                logger.Error(source, "Failed to purge Persistent DB, can't read from the DB");
                return;
            }
            var numberOfMessagesToPurge = GetNumberOfMessagesToPurge();
            if (numberOfMessagesToPurge > 0)
            {
                _db.DeleteOldestTelemetryEntries(numberOfMessagesToPurge);
            }
        }

        /// <summary>
        /// Nothing is purged up to 1000 rows; above that the table is cut back to 750, the limit
        /// minus a quarter. Example: 1200 rows gives 1200 - (1000 - 250) = 450 deletions.
        /// </summary>
        private int GetNumberOfMessagesToPurge()
        {
            int currentSize = _db.GetCount();
            var numberToRemainInDB = (int)(0.25 * MaxNumberOfOfflineMessages);
            int numberOfMessagesToDelete = currentSize - (MaxNumberOfOfflineMessages - numberToRemainInDB);

            if (currentSize <= MaxNumberOfOfflineMessages)
            {
                //Don't delete anything
                return 0;
            }
            return numberOfMessagesToDelete;
        }
    }
}
