/*
 * Loads assemblies the runtime cannot find by probing registered directories for "<short
 * name>.dll". Directories enter the shared set through AddDirectory or AddCurrentDirectory. The
 * first use of any static member runs the static constructor, which hooks ResolveHandler to the
 * current AppDomain. One lock guards both adding and probing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EPNetAssemblyResolver
{
    public class AssemblyResolver
    {
        private static readonly object _lock = new object();

        internal static HashSet<string> _directoryToSearchIn = new HashSet<string>();
        static AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveHandler;
        }

        public static void AddDirectory(string path)
        {
            // Directories that don't exist when added are dropped silently and never probed.
            if (!Directory.Exists(path))
            {
                return;
            }

            lock (_lock)
            {
                if (!_directoryToSearchIn.Contains(path))
                {
                    _directoryToSearchIn.Add(path);
                }
            }
        }

        public static void AddCurrentDirectory()
        {
            AddDirectory(new Uri(Path.GetDirectoryName(Assembly.GetCallingAssembly().CodeBase)).LocalPath);
        }

        private static Assembly ResolveHandler(object o, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            string assemblyNameShortName = assemblyName.Name;

            lock (_lock)
            {
                foreach (string path in _directoryToSearchIn)
                {
                    string filewithpath = Path.Combine(path, assemblyNameShortName + ".dll");
                    if (File.Exists(filewithpath))
                    {
                        return Assembly.LoadFrom(filewithpath);
                    }
                }
            }

            // Null tells the runtime this handler found nothing.
            return null;
        }
    }
}
