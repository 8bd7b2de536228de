using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using RemediationProxyLib;
using RemediationServiceContractLib;
using Xunit;

// The tests share process-wide state (Mono's in-process registry, ProgramData, Console.Out, the stand-ins' ports): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The remediation service started as the README starts it (mono-service from its folder), with
    /// its own ProgramData, and the test process connected to it through the real proxy.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fr-tests-" + Guid.NewGuid().ToString("N"));
        private Process _service;

        public string ProgramData { get { return Path.Combine(Root, "programdata"); } }

        public ServiceFixture()
        {
            Directory.CreateDirectory(ProgramData);
            Start();
            Connect();
        }

        /// <summary>
        /// Initializes the proxy with this fixture's callback (again, after a client in this process, such as the
        /// Management UI, initialized it with its own) and makes a new Proxy.
        /// </summary>
        public void Connect()
        {
            RemediationProxy.Initialize(ClientIdentifier.UI, info => Notifications.Add(info));
            Proxy = NewProxy();
            WaitForSubscription();
            // Mono's WCF leaves an ambient transaction on this thread, which SQLite in later tests would enlist in.
            System.Transactions.Transaction.Current = null;
        }

        /// <summary>
        /// Makes a proxy, whose constructor opens its channel to the service; every proxy of the tests is made here.
        /// </summary>
        public static RemediationProxy NewProxy()
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                var made = System.Threading.Tasks.Task.Run(() => new RemediationProxy());
                // Mono's net.tcp listener at times loses an accepted connection, whose open then waits for good: leave it, open another.
                if (made.Wait(TimeSpan.FromSeconds(30)))
                    return made.Result;
                Console.Error.WriteLine("Proxy " + attempt + " got no answer in 30 s: making another");
            }
            throw new TimeoutException("The service answered none of three proxies");
        }

        /// <summary>
        /// The proxy subscribes from a thread of its own; notifications reach it only after that.
        /// </summary>
        public void WaitForSubscription()
        {
            WaitFor(RemediationProxy.IsServiceAlive, 10);
        }

        public string DataFolder { get { return Path.Combine(ProgramData, "CheckPoint", "Endpoint Security", "Remediation"); } }

        /// <summary>
        /// One proxy for all the tests, as a client keeps one.
        /// </summary>
        public RemediationProxy Proxy;

        public readonly System.Collections.Concurrent.ConcurrentBag<RequestInfo> Notifications = new System.Collections.Concurrent.ConcurrentBag<RequestInfo>();

        public void Start()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var info = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:\"{0}\" RemediationService.exe", Path.Combine(Root, "service.lock")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            info.EnvironmentVariables["ProgramData"] = ProgramData;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _service = Process.Start(info);
            WaitForListener(8731, 30, "The remediation service");
        }

        /// <summary>
        /// Waits until a program started by a test accepts connections on the local port.
        /// </summary>
        public static void WaitForListener(int port, int seconds, string program)
        {
            bool listening = WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("localhost", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, seconds);
            if (!listening)
                throw new TimeoutException(program + " did not start listening");
        }

        /// <summary>
        /// Checks the condition every 100 ms until it holds or the seconds have passed, and gives its last answer.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            bool holds;
            for (var watch = Stopwatch.StartNew(); !(holds = condition()) && watch.Elapsed.TotalSeconds < seconds; )
            {
                Thread.Sleep(100);
            }
            return holds;
        }

        /// <summary>
        /// Ends the service by its pid, as it cannot be stopped.
        /// </summary>
        public void Stop()
        {
            _service.Kill();
            _service.WaitForExit();
            File.Delete(Path.Combine(Root, "service.lock"));
        }

        public void Dispose()
        {
            Proxy.Dispose();
            RemediationProxy.Deinitialize();
            Stop();
        }

        /// <summary>
        /// Makes a request through the proxy and waits for its final notification.
        /// </summary>
        public static RequestInfo Run(Func<RemediationCallback, long> request)
        {
            RequestInfo last = null;
            var done = new ManualResetEventSlim();
            request(info =>
            {
                last = info;
                if (info.Status != RequestStatus.InProgress && info.Status != RequestStatus.Pending)
                {
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no final notification");
            return last;
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
