/*
 * Scheduled tasks that post telemetry through EPTelemetry.Instance.InternalPostTelemetry on a
 * fixed period. Each starts at construction time and repeats int.MaxValue times. The base task
 * resends one TelemetryData given at construction. The ping and data tasks build fresh data on
 * every run from callbacks and machine details. WeeklyPingTask is a ping task with a seven-day
 * period.
 */
using ValteTra.Helper.Tasks;
using System;
using ValteTra.Helper;

namespace Telemetry.Core.Tasks
{
    public class PeriodicTelemetryTask : ScheduledTask
    {
        protected TelemetryData _data;
        protected Enum _type;

        /// <summary>
        /// Scheduling fields inherited from ScheduledTask are set here. The first run is due as
        /// soon as the scheduler sees the task.
        /// </summary>
        public PeriodicTelemetryTask(string name, Enum type, TimeSpan period, TelemetryData data = null)
        {
            _data = data;
            _type = type;
            taskName = name;
            startsAt = DateTime.Now;
            occursEach = period;
            occurTimes = int.MaxValue; // eternal execution.
        }

        /// <summary>
        /// Does nothing when constructed without data. Otherwise the same TelemetryData object is
        /// posted on every run, with false as the second argument.
        /// </summary>
        public override void Run(object state)
        {
            if (_data != null)
            {
                EPTelemetry.Instance.InternalPostTelemetry(_data, false);
            }
        }
    }

    public class PeriodicPingTask : PeriodicTelemetryTask
    {
        public PeriodicPingTask(string name, Enum type, TimeSpan period)
            : base(name, type, period)
        {
        }

        /// <summary>
        /// Set after construction. While it is unset, the matching field is posted as null rather
        /// than failing.
        /// </summary>
        public Func<string> ExtendedDataCallback
        {
            private get;
            set;
        }

        public Func<string> CKCallback
        {
            private get;
            set;
        }

        /// <summary>
        /// Creates new data on each run, so the user, machine, domain and OS details are current.
        /// It is the only task shown that posts with true as the second argument.
        /// </summary>
        public override void Run(object state)
        {
            EPTelemetry telemetry = EPTelemetry.Instance;

            TelemetryData data = new TelemetryData(_type);

            data.ck = CKCallback == null ? null : CKCallback();
            data.strField6 = AssemblyHelper.GetEntryAssemblyVersion();
            data.strField7 = ExtendedDataCallback == null ? null : ExtendedDataCallback();
            data.strField8 = Environment.UserName;
            data.strField9 = Environment.MachineName;
            data.strField10 = DomainHelper.GetOrganizationDomain();

            data.metaData1 = string.Format("OS: {0} {1}, Model: {2}, SystemType: {3}, Chassis: {4}", ComputerInfoHelper.ToString(ComputerInfoHelper.GetOSVersion()), ComputerInfoHelper.ToString(ComputerInfoHelper.GetOSArchitecture()), ComputerInfoHelper.ToString(ComputerInfoHelper.GetModel()), ComputerInfoHelper.ToString(ComputerInfoHelper.GetSystemType()), ComputerInfoHelper.ToString(ComputerInfoHelper.GetChassisType()));

            telemetry.InternalPostTelemetry(data, true);
        }
    }
    public class WeeklyPingTask : PeriodicPingTask
    {
        public WeeklyPingTask(string name, Enum type)
            : base(name, type,new TimeSpan(7, 0, 0, 0))
        { }
    }

    public class PeriodicDataTask : PeriodicTelemetryTask
    {
        public PeriodicDataTask(string name, Enum type, TimeSpan period)
            : base(name, type, period)
        {
        }

        public Func<string> DataCallback
        {
            private get;
            set;
        }

        /// <summary>
        /// The callback's string, or null if no callback is set, becomes strField6 of a new
        /// TelemetryData of this task's type.
        /// </summary>
        public override void Run(object state)
        {
            TelemetryData data = new TelemetryData(_type);

            data.strField6 = DataCallback == null ? null : DataCallback();

            EPTelemetry.Instance.InternalPostTelemetry(data, false);
        }
    }
}
