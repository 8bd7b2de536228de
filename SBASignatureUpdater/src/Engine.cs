/*
 * Runs each worker in the fixed `_workers` list in order; here the list holds one `UpdaterWorker`.
 * The static constructor builds that list before `Run` can execute. It also hooks assembly
 * resolution so that assemblies the runtime cannot find are loaded as DLLs from the updater's
 * install directory, whose path comes from the registry.
 */
using System;
using System.IO;
using System.Reflection;
using SBASignatureUpdater.Helpers;
using SBASignatureUpdater.Workers;

namespace SBASignatureUpdater
{
    public static class Engine
    {
        private static readonly IWorker[] _workers;

        static Engine()
        {
            // Initializes system supported features and rules
            _workers = new IWorker[] 
            { 
                new UpdaterWorker()
            };

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveHandler);
        }

        internal static void Run()
        {
            bool running = true;

            // `running` is never cleared, so every worker runs in sequence.
            for (int i = 0; running && i < _workers.Length; i++)
            {
                _workers[i].Run();
            }
        }

        private static Assembly ResolveHandler(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);

            var name = assemblyName.Name;
            var path = Path.Combine(Path.GetDirectoryName(Paths.UpdaterPath), name + ".dll");

            if (File.Exists(path))
            {
                return Assembly.LoadFrom(path);
            }

            // Returning null leaves the runtime to report its usual load failure.
            return null;
        }
    }
}
