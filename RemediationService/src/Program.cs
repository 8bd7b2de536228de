/*
 * Hosts the remediation engine either as a Windows service or, when run interactively, as a
 * console program. Main registers an assembly directory, then Start picks the mode from
 * Environment.UserInteractive. In console mode the engine starts, runs until Escape is pressed,
 * and is then shut down. In service mode RemediationService starts the engine on a background task
 * and shuts it down on stop or system shutdown. Service settings come from the static
 * configuration held by Program.
 */
using EPNetAssemblyResolver;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using ValteTra.Helper;
using Microsoft.Win32;
using RemediationServiceLib.Engine;

namespace RemediationService
{
    internal class ServiceConfig
    {
        [DefaultValue("")]
        public string ServiceName { get; set; }
        [DefaultValue("")]
        public string DisplayName { get; set; }
        [DefaultValue("")]
        public string Description { get; set; }
        public ServiceStartMode StartType { get; set; }

        [DefaultValue(true)]
        public bool CanStop { get; set; }

        [DefaultValue(true)]
        public bool CanShutdown { get; set; }

    }

    public class RemediationService : ServiceBase
    {
        private IContainer components;

        public RemediationService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            // The engine starts on a separate task, so OnStart returns without waiting for
            // Engine.Instance.Start to finish.
            Task.Factory.StartNew(() =>
            {
                Engine.Instance.Start();
            });
        }

        protected override void OnShutdown()
        {
            Engine.Instance.Shutdown();
        }

        protected override void OnStop()
        {
            Engine.Instance.Shutdown();
        }

        protected override void OnCustomCommand(int command)
        {
            // Command 157 is the only custom command acted on; every other code is ignored.
            if (command == 157)
            {
                string allowProcessStopService;
                using (var key = RegistryHelper.OpenKey_Software_x86(false))
                    allowProcessStopService = (string) RegistryHelper.GetValueByPath(key, @"WeldeVel\Endpoint Security", "AllowProcessStopService");
                // A missing registry value leaves the service running.
                if (allowProcessStopService == null)
                    return;

                // Only the exact string "TRUE" stops the service; "true" or any other text is
                // ignored.
                if (allowProcessStopService == "TRUE")
                    this.Stop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Copies the name and stop/shutdown settings from Program.ServiceConfig. Because CanStop
        /// is false there, the service refuses ordinary stop requests, and command 157 with the
        /// registry flag set is the path in this code that calls Stop.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = Program.ServiceConfig.ServiceName;
            CanStop = Program.ServiceConfig.CanStop;
            CanShutdown = Program.ServiceConfig.CanShutdown;
        }

        #endregion
    }



    static class Program
    {
        private static ServiceConfig _serviceConfig = new ServiceConfig()
        {
            ServiceName = "RemediationService",
            Description = "WeldeVel Endpoint File Remediation",
            DisplayName = "WeldeVel Endpoint File Remediation",
            StartType = ServiceStartMode.Automatic,
            CanStop = false,
            CanShutdown = true
        };

        public static ServiceConfig ServiceConfig {
            get{return _serviceConfig;}
        } 

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Runs before Start, which contains the first reference to Engine.
            AssemblyResolver.AddDirectory(Paths.TPCommonDirectory);
            Start();
        }

        private static void Start()
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Loading Remediation Service As User Mode...");
                Engine.Instance.Start();
                WaitToPressEsc();
                Console.WriteLine("Shutdown...");
                Engine.Instance.Shutdown();
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] 
                { 
                    new RemediationService() 
                };
                ServiceBase.Run(ServicesToRun);
            }
        }

        private static void WaitToPressEsc()
        {
            Console.WriteLine("Press Escape to shutdown . . . ");
            ConsoleKeyInfo info;
            do
            {
                // Passing true keeps the pressed key from being echoed; any key other than Escape
                // keeps the loop waiting.
                info = Console.ReadKey(true);
            } while (info.Key != ConsoleKey.Escape);
        }
    }
}
