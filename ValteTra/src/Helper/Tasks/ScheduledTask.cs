using System;
using System.Threading;

namespace ValteTra.Helper.Tasks
{
    /// <summary>
    /// A job that the Scheduler runs: first at startsAt, then every occursEach (or monthly),
    /// occurTimes times in all, until it is cancelled.
    /// </summary>
    public abstract class ScheduledTask
    {
        public string taskName;
        public DateTime startsAt;
        public TimeSpan occursEach;
        public int occurTimes;
        public bool monthly;
        public object state;

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public CancellationToken Token
        {
            get { return _cancellation.Token; }
        }

        public abstract void Run(object state);

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        internal void RunInternal(object state)
        {
            if (!Token.IsCancellationRequested)
            {
                Run(state);
            }
        }
    }
}
