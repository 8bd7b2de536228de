/*
 * Runs ScheduledTask callbacks at a start time and then repeatedly at a fixed or monthly interval,
 * a set number of times. A single instance wraps each ScheduledTask in a private Task with its own
 * System.Timers.Timer. Every change to the shared task list happens under lock(tasks). When a
 * timer elapses on a pool thread, the handler switches to the invariant UI culture and finds the
 * matching Task. It either re-arms the timer for the rest of a long wait or works out the next
 * occurrence, counts the run down and removes the task once the count runs out. The task's
 * RunInternal then runs outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ValteTra.Helper.Tasks
{
    public class Scheduler
    {
        internal static readonly ValteTra.Core.ILog logger =
            ValteTra.Helper.Log.CallbackLogManager.Instance;

        internal static readonly Type source = typeof(Scheduler);

        /// <summary>
        /// Singleton Scheduler instance
        /// </summary>
        public static Scheduler instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Created eagerly by the static initializer, and the constructor is private, so this is
        /// the only instance.
        /// </summary>
        private static readonly Scheduler _instance = new Scheduler();

        /// <summary>
        /// tasks list to manage the different event
        /// </summary>
        private List<Task> tasks = new List<Task>();

        /// <summary>
        /// the Scheduler is a singleton
        /// </summary>
        private Scheduler()
        {

        }

        /// <summary>
        /// Determines whether a ScheduledTask is scheduled.
        /// </summary>
        /// <param name="task">Task to find</param>
        /// <returns></returns>
        public bool IsTaskScheduled(ScheduledTask task)
        {
            lock (tasks)
            {
                // Matches by reference or by equal taskName, so a different ScheduledTask object
                // with the same name counts as scheduled.
                IEnumerable<Task> targets = tasks.Where(x => x.context == task || x.context.taskName == task.taskName);
                return targets.Count() > 0;
            }
        }

        /// <summary>
        /// Remove a task and dispose its timer
        /// </summary>
        /// <param name="task">Task to remove</param>
        /// <param name="cancelTask">If the task will be killed</param>
        public void RemoveTask(ScheduledTask task, bool cancelTask = false)
        {
            lock (tasks)
            {
                // Cancel runs before the timers are disposed, and only when requested.
                if (cancelTask)
                {
                    logger.DebugFormat(source, "Cancelling task '{0}'", task.taskName);
                    task.Cancel();
                }

                // targets is lazy, so First() re-queries the list on each pass after the previous
                // match was removed. The ToList snapshot sets the pass count, and every entry with
                // that name or reference is disposed and removed.
                IEnumerable<Task> targets = tasks.Where(x => x.context == task || x.context.taskName == task.taskName);
                targets.ToList().ForEach(t =>
                {
                    Task currentTask = targets.First();
                    logger.DebugFormat(source, "Removing task '{0}'", task.taskName);
                    currentTask.Dispose();
                    tasks.Remove(currentTask);
                });
            }
        }

        /// <summary>
        /// user function to add a new task for execution later
        /// </summary>
        /// <param name="task"> execution information </param>
        public void ScheduleTask(ScheduledTask task)
        {
            // ScheduleTask does not check for duplicates; a second task with the same name gets
            // its own timer, and RemoveTask later removes both.
            if (task.taskName == null)
            {
                throw new ArgumentNullException("Task name can't be null");
            }

            // The first run is set one second after startsAt. For example, a startsAt 10 s from
            // now gives a first interval of about 11000 ms.
            Task t = new Task() { context = task, nextStart = task.startsAt.AddSeconds(1), interval = task.occursEach, occurTimes = task.occurTimes, monthly = task.monthly };
            double initialInterval = (t.nextStart - DateTime.Now).TotalMilliseconds;

            // initialInterval was computed before this clamp, so a past start gives a negative
            // value, which the next check raises to 1 ms.
            if (t.nextStart < DateTime.Now)
            {
                t.nextStart = DateTime.Now;
            }

            /*Timer Interval Range Check*/
            if (initialInterval < 1.0)
            {
                initialInterval = 1;
            }

            // System.Timers.Timer takes at most Int32.MaxValue ms, about 24.8 days. A later start
            // is re-armed for the remainder in OnTimerElapsed.
            if (initialInterval > Int32.MaxValue)
            {
                initialInterval = Int32.MaxValue;
            }
            /*End Timer Interval Range Check*/

            t.timer = new System.Timers.Timer(initialInterval);

            ScheduleAndEnableTask(t);
        }

		/// <summary>
		/// internal function getting the next task occurence
		/// </summary>
		private double GetAndUpdateNextTaskOccurrence(Task t)
        {
            // Sets nextStart from the current time rather than from the previous nextStart, so the
            // schedule shifts forward by however late the timer fired. Returns the timer interval
            // in milliseconds, clamped to the range the timer accepts.
            double interval = 0;
            DateTime now = DateTime.Now;

            // compute next interval for monthly occurence
            if (t.monthly)
            {
                // Monthly tasks take the length of the calendar month following nextStart. For
                // example, a nextStart on 15 March gives 31 days, to 15 April.
                t.interval = TimeSpan.FromDays((t.nextStart.AddMonths(1) - t.nextStart).TotalDays);
            }

            t.nextStart = now.Add(t.interval);
            interval = (t.nextStart - now).TotalMilliseconds;

            if (interval < 1)
            {
                var exception = new ArgumentException(string.Format("Interval out of range. Next start: '{0}' Now: '{1}' Interval: '{2}'",
                    t.nextStart,
                    now,
                    interval));

                logger.Error(source, exception);
                // A zero or negative interval cannot be used, so it is logged and replaced by
                // 600000 ms.
                interval = 600000; // Default to 10 minutes if fails
            }

            if (interval > Int32.MaxValue)
            {
                interval = Int32.MaxValue;
            }

            logger.DebugFormat(source, "Task '{0}' next start changed to '{1}'. fires in '{2}'", t.context.taskName, t.nextStart, interval);

            return interval;
        }

        /// <summary>
        /// private function starting the timer of a task, used by 'ScheduleTask'
        /// </summary>
        private void ScheduleAndEnableTask(Task t)
        {
            // Handlers are attached before the task is added to the list, and the timer starts at
            // once with the interval set in ScheduleTask.
            t.timer.Elapsed += OnTimerElapsedInvariantCulture;
            t.timer.Enabled = true;

            lock (tasks)
            {
                tasks.Add(t);
            }

            logger.DebugFormat(source, "Task scheduled. Name '{0}', next start '{1}', interval '{2}', occurs times '{3}', monthly: '{4}'", 
                t.context.taskName, 
                t.nextStart, 
                t.interval,
                t.occurTimes,
                t.monthly);

        }

        /// <summary>
        /// Per-schedule state. occurTimes counts down the runs still allowed, and nextStart is the
        /// moment the callback should next run.
        /// </summary>
        private class Task : IDisposable
        {
            public ScheduledTask context { get; set; }

            public System.Timers.Timer timer { get; set; }

            public int occurTimes { get; set; }

            public TimeSpan interval { get; set; }

            public DateTime nextStart { get; set; }

            public bool monthly { get; set; }

            public void Dispose()
            {
                try
                {
                    if (timer != null)
                    {
                        // Disabled before Dispose, so no further Elapsed events are raised for
                        // this timer; errors during disposal are only logged.
                        timer.Enabled = false;
                        timer.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(source, ex);
                }
            }
        }

        /// <summary>
        /// private function getting called when the timer gets a tick
        /// </summary>
        private void OnTimerElapsed(System.Timers.Timer timer)
        {
            Task t = null;

            lock (tasks)
            {
                // Tasks are found by timer reference, so each timer belongs to one Task.
                t = tasks.Where(x => x.timer == timer).First();

                t.timer.Stop();

                DateTime now = DateTime.Now;

                // A remaining wait longer than the timer maximum is handled in steps. For example,
                // a start 30 days away fires after about 24.8 days, finds about 5.2 days left, and
                // re-arms without running the task.
                double computedTimeToWait = (t.nextStart - now).TotalMilliseconds;

                if (computedTimeToWait > Int32.MaxValue)
                {
                    computedTimeToWait = Int32.MaxValue;
                }

                if (computedTimeToWait > 0)
                {
                    t.timer.Interval = computedTimeToWait;
                    t.timer.Start();

                    return;
                }

                logger.DebugFormat(source, "Task '{0}' fired at '{1}'", t.context.taskName, DateTime.Now);

                // The next occurrence is armed before the run count is checked. For a final run,
                // RemoveTask then disposes this timer before it can elapse again.
                t.timer.Interval = GetAndUpdateNextTaskOccurrence(t);
                t.timer.Start();

                t.occurTimes--;

                // An occurTimes of 1 allows a single run, and 0 or less also stops after one run,
                // because the check comes after the decrement.
                if (t.occurTimes <= 0)
                {
                    RemoveTask(t.context, false);
                }

            }

            // Called outside the lock, so a slow callback does not block scheduling or removal of
            // other tasks.
            t.context.RunInternal(t.context.state);
        }
        /// <summary>
        /// Sets the invariant UI culture for the duration of the callback and restores the thread's
        /// original one, since timer threads come from the shared pool. Exceptions from the
        /// callback are logged and not rethrown.
        /// </summary>
        private void OnTimerElapsedInvariantCulture(Object sender, ElapsedEventArgs e)
        {
            System.Globalization.CultureInfo originalThreadUiCulture =
                System.Threading.Thread.CurrentThread.CurrentUICulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    System.Globalization.CultureInfo.InvariantCulture;

                OnTimerElapsed(sender as System.Timers.Timer);
            }
            catch (Exception ex)
            {
                logger.Error(source, ex);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = originalThreadUiCulture;
            }
        }
    };
}
