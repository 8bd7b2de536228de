/*
 * Entry point that drives the singleton Engine through a fixed order: set the TLS mode, start
 * logging, resolve remote dependencies, start the installer monitor, then Init with the
 * command-line arguments. If Init succeeds, Engine.Start runs on a worker thread while the main
 * thread blocks on stopUpdaterEvent. The engine's final status then decides the error code passed
 * to Stop. Any exception along the way sends general-error telemetry, is logged, and ends in Stop
 * with ERROR.
 */
namespace EPNetUpdater
{
    using EPNetUpdater.Config;
    using EPNetUpdater.Misc;
    using EPNetUpdater.Engine;
    using ValteTra.Helper;
    using ValteTra.Helper.Log;
    using CommandLine;
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Web;
    using EPNetUpdater.Helper;
    using System.Management;

    public class Program
    {
        private static Type _source = typeof(EPNetUpdater.Program);

        internal static readonly CommandLine.Text.HeadingInfo headingInfo = new CommandLine.Text.HeadingInfo(Assembly.GetExecutingAssembly().GetName().Name,
                                                                                                            Assembly.GetExecutingAssembly().GetName().Version.ToString());

        static void Main(string[] args)
        {
            try
            {
                ValteTra.Helper.TLSHelper.SetTlsMode();

                EPNetUpdater.Engine.Engine.Instance.InitLogging();

                EPNetUpdater.Engine.Engine.Instance.ResolveRemoteDependencies();

                EPNetUpdater.Engine.Engine.Instance.InstallerMonitor();

                // A failed Init stops with ERROR before any worker thread exists, so Start never
                // runs.
                if (!EPNetUpdater.Engine.Engine.Instance.Init(args))
                {
                    EPNetUpdater.Engine.Engine.Instance.Stop(ErrorCode.ERROR, false);
                    return;
                }

                // Main does not join this thread. It only waits on the event below, so if
                // stopUpdaterEvent is never set, Main never reaches Stop.
                Thread updaterThread = new Thread(EPNetUpdater.Engine.Engine.Instance.Start);

                updaterThread.Start();

                // wait until updater will be stopped
                EPNetUpdater.Engine.Engine.Instance.stopUpdaterEvent.WaitOne();

                // Only Succeeded gives SUCCESS. Every other status stops with ERROR and true,
                // while the Init-failure and exception paths pass false.
                if (EPNetUpdater.Engine.Engine.Instance._status == Engine.EngineStatus.Succeeded)
                {
                    EPNetUpdater.Engine.Engine.Instance.Stop(ErrorCode.SUCCESS, false);
                }
                else
                {
                    EPNetUpdater.Engine.Engine.Instance.Stop(ErrorCode.ERROR, true);
                }
            }
            catch (Exception ex)
            {
                // Telemetry is sent before the log entry, and Stop runs last, even if the
                // exception came from logging setup.
                Engine.Engine.Instance.GeneralErrorTelemetry(ExceptionErrorMessage.GetExceptionError(ex));

                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred in Main {0}", ex.ToString());

                Engine.Engine.Instance.Stop(ErrorCode.ERROR, false);
            }
        }
    }
}
