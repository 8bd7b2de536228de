using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using RemediationCommon.Misc;
using Telemetry;
using ValteTra.Helper;
using ValteTra.Helper.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reports posted through EPTelemetry.Instance, as 013's RemediationDB posts them, to the
    /// collector stand-in that the shipped registry's Telemetry URL names.
    /// </summary>
    public class TelemetryTests : IDisposable
    {
        private const int Port = 8733;
        private readonly string _received = Path.Combine(Path.GetTempPath(), "fr-telemetry-" + Guid.NewGuid().ToString("N") + ".jsonl");
        private Process _collector;

        private void StartCollector()
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
            var info = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(root, "stubs", "telemetry-collector.py"), Port, _received))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            _collector = Process.Start(info);
            _collector.BeginErrorReadLine();
            ServiceFixture.WaitForListener(Port, 10, "The telemetry collector");
        }

        public void Dispose()
        {
            if (_collector != null && !_collector.HasExited)
            {
                _collector.Kill();
                _collector.WaitForExit();
            }
            File.Delete(_received);
        }

        private static string Post()
        {
            string marker = "fr-test-" + Guid.NewGuid().ToString("N");
            EPTelemetry.Instance.PostTelemetry(TelemetryStability.Remediation_DatabaseRepairSucceeded, "", "", marker, "", "", "");
            return marker;
        }

        /// <summary>
        /// The request that the collector received with the marker in str_field6, or null.
        /// </summary>
        private XElement Received(string marker)
        {
            if (!File.Exists(_received))
            {
                return null;
            }
            return File.ReadAllLines(_received)
                .Select(line => XElement.Parse((string)JObject.Parse(line)["body"]))
                .FirstOrDefault(request => (string)request.Element("str_field6") == marker);
        }

        /// <summary>
        /// Rows of the offline store (010's TelemetryDB, one file per process name) holding the marker.
        /// </summary>
        private static long Stored(string marker)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "CheckPoint", "TPCommon", Process.GetCurrentProcess().ProcessName + ".db");
            // Mono's WCF client leaves an ambient transaction on a thread that made a one-way request (a service test's, before
            // this test on the same thread): SQLite would enlist in it and lock the store against the telemetry thread's insert.
            System.Transactions.Transaction.Current = null;
            using (var db = new SQLiteDB("Data Source=" + path))
            {
                return db.ExecuteScalarSecure<long>("SELECT COUNT(*) FROM OfflineTelemetry WHERE TelemetryEntry LIKE @marker", new SqliteParameter("@marker", "%" + marker + "%"));
            }
        }

        [Fact]
        public void Report_ReachesTheCollectorWithTheBuiltFields()
        {
            StartCollector();
            string marker = Post();

            Assert.True(ServiceFixture.WaitFor(() => Received(marker) != null, 30), "the collector did not receive the report");
            XElement request = Received(marker);
            Assert.Equal("request", request.Name.LocalName);
            Assert.Equal(((int)TelemetryStability.Remediation_DatabaseRepairSucceeded).ToString(), (string)request.Element("type"));
            Assert.Equal("2.0", (string)request.Element("protocol_version"));
            Assert.False(string.IsNullOrEmpty((string)request.Element("hmac")));
            Assert.False(string.IsNullOrEmpty((string)request.Element("str_field5")));
            Assert.InRange(DateTime.UtcNow.ToUnixTime(true) - (long)request.Element("int_field1"), 0, 300);
        }

        [Fact]
        public void Report_SentWhileTheCollectorIsDown_IsStoredAndResent()
        {
            string marker = Post();
            Assert.True(ServiceFixture.WaitFor(() => Stored(marker) == 1, 30), "the report did not reach the offline store");

            StartCollector();
            // The offline store's hourly task, run as the Scheduler runs it; it sends up to ten
            // stored reports a run, oldest first.
            var persistent = typeof(EPTelemetry).GetField("_telemetryTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EPTelemetry.Instance);
            var task = (ScheduledTask)persistent.GetType().GetField("_task", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(persistent);
            for (int i = 0; i < 100 && Received(marker) == null; i++)
            {
                task.Run(task.state);
            }

            Assert.NotNull(Received(marker));
            Assert.Equal(0, Stored(marker));
        }
    }
}
