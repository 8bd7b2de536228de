using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SBASignatureUpdater.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SBASignatureUpdater (014): its UpdaterWorker's jobs (the update in progress with the real updater is in
    /// EPNetUpdaterTests). The registry copy's UpdaterExecutePath is pointed at a folder of the test's own; the updater
    /// run there is mono's csharp.exe copied as EPNetUpdater.exe, a program under mono that runs until its standard
    /// input is closed: the real one can't be started by TESvc here.
    /// </summary>
    public class SBASignatureUpdaterTests : IDisposable
    {
        private static readonly Type WorkerType = typeof(Paths).Assembly.GetType("SBASignatureUpdater.Workers.UpdaterWorker");
        private const string UpdaterKey = @"WeldeVel\Endpoint Security\TPCommon\Updater";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fr-sba-" + Guid.NewGuid().ToString("N"));
        private readonly string _shippedPath = Paths.UpdaterPath;
        private readonly StringWriter _output = new StringWriter();
        private Process _updater;

        public SBASignatureUpdaterTests()
        {
            Directory.CreateDirectory(_folder);
            SetUpdaterPath(Path.Combine(_folder, "EPNetUpdater.exe"));
        }

        public void Dispose()
        {
            if (_updater != null && !_updater.HasExited)
            {
                _updater.Kill();
            }
            SetUpdaterPath(_shippedPath);
            Directory.Delete(_folder, true);
        }

        private static void SetUpdaterPath(string path)
        {
            using (var key = Paths.OpenKey_Software_x86(true).CreateSubKey(UpdaterKey))
            {
                key.SetValue("UpdaterExecutePath", path);
            }
        }

        private void StartUpdater()
        {
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "csharp.exe"), Paths.UpdaterPath);
            _updater = Process.Start(new ProcessStartInfo("mono", "EPNetUpdater.exe") { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        /// <summary>
        /// Runs the action on a new worker with the console captured, and returns what it printed. The worker reads
        /// %ProgramData% once, when it is made; here it is the test's folder.
        /// </summary>
        private string RunWorker(Action<object> action)
        {
            var programData = Environment.GetEnvironmentVariable("ProgramData");
            Environment.SetEnvironmentVariable("ProgramData", _folder);
            var worker = Activator.CreateInstance(WorkerType);
            Environment.SetEnvironmentVariable("ProgramData", programData);
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(_output));
            try
            {
                action(worker);
            }
            finally
            {
                Console.SetOut(console);
            }
            return _output.ToString();
        }

        private static object Call(object worker, string method, params object[] args)
        {
            return WorkerType.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(worker, args);
        }

        [Fact]
        public void WithoutUpdaterOrTESvcItCannotStart()
        {
            var output = RunWorker(worker => Call(worker, "Run"));

            Assert.Contains("Could not start the updater process, please make sure the ThreatEmulation blade is up and running.", output);
            Assert.DoesNotContain("in progress", output);
        }

        private static bool TryAppend(string file, string text)
        {
            try
            {
                File.AppendAllText(file, text);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        [Fact]
        public void UpdaterLogIsFollowedUntilUpdaterExits()
        {
            var log = Path.Combine(_folder, "CheckPoint", "Logs", "Updater.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            const string prefix = "2026-12-14 10:00:00,000 [1] INFO  EPNetUpdater.Engine.Engine - ";
            File.WriteAllText(log, prefix + "----------------------------- Starting update for product: SBA Core -------------------------------------\n");
            StartUpdater();

            var output = RunWorker(worker =>
            {
                // The worker finds the running updater as Run does, then follows the log.
                Assert.True((bool)Call(worker, "IsUpdaterRunning", TimeSpan.FromSeconds(15)));
                var parsing = Task.Run(() => Call(worker, "ParseUpdaterLog"));
                Task.Delay(2000).Wait();
                // The worker reads the log with FileShare.Read, which Mono enforces within this process: retry a write that meets a read.
                for (int i = 0; !TryAppend(log,
                    prefix + "----------------------------- Starting update for product: Antibot Signatures -------------------------------------\n" +
                    prefix + "Product update finished with status: Success\n" +
                    prefix + "----------------------------- Starting update for product: Static Analysis -------------------------------------\n" +
                    prefix + "Product update finished with status: Error\n" +
                    prefix + "-------------- Updater Exiting with error code: ERROR --------------\n") && i < 100; i++)
                {
                    Task.Delay(10).Wait();
                }
                Task.Delay(2000).Wait();
                _updater.StandardInput.Close();
                Assert.True(parsing.Wait(TimeSpan.FromSeconds(30)), "the worker kept following the log after the updater exited");
            });

            Assert.Contains("Updating Antibot Signatures: success", output);
            Assert.Contains("Updating Static Analysis: error", output);
            Assert.Contains("Signatures update completed with errors.", output);
            Assert.DoesNotContain("SBA Core", output);
        }
    }
}
