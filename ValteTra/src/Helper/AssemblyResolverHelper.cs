/*
 * Keeps a process-wide set of directories and hooks AppDomain.AssemblyResolve so that an assembly
 * the runtime cannot bind is looked for as <name>.dll in those directories. The static constructor
 * registers the handler on first use of the class, so a call to AddDirectory or
 * AddCurrentDirectory both arms the resolver and feeds it paths. The shared _lock guards the set,
 * because paths can be added on one thread while the handler enumerates it on another.
 */
using ValteTra.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValteTra.Helper
{
    [Obsolete("AssemblyResolverHelper is deprecated. Please use EPNetAssemblyResolver and load ValteTra.dll dynamically from the TPCommon folder")]
    public class AssemblyResolverHelper
    {
        internal static readonly ILog logger;
        internal static readonly Type source;

        internal static object _lock;
        internal static HashSet<string> DirectoryToSearchIn_;

		static AssemblyResolverHelper()
        {
            logger = Helper.Log.CallbackLogManager.Instance;
            source = typeof(AssemblyResolverHelper);
            _lock = new object();

            logger.Debug(source, "Initialize AssemblyResolverHelper");
            DirectoryToSearchIn_ = new HashSet<string>();
            AppDomain.CurrentDomain.AssemblyResolve += ResolveHandler;
        }

        public static void AddDirectory(string path)
        {
            // A directory that does not exist is only warned about and never added, and a path
            // already in the set is not added twice.
            if (!System.IO.Directory.Exists(path))
            {
                logger.WarnFormat(source, "The directory path '{0}' does not exist", path);
                return;
            }

            lock (_lock)
            {
                if (!DirectoryToSearchIn_.Contains(path))
                {
                    logger.DebugFormat(source, "Add Directory: {0}", path);
                    DirectoryToSearchIn_.Add(path);
                }
            }

        }

        public static void AddCurrentDirectory()
        {
            // CodeBase is a URI, so the directory part is turned back into a local file path
            // through Uri.LocalPath before it is added.
            AddDirectory(new Uri(Path.GetDirectoryName(Assembly.GetCallingAssembly().CodeBase)).LocalPath);
        }

        private static Assembly ResolveHandler(object o, ResolveEventArgs args)
        {
            
            // Only the simple name is used, and the request's version, culture and key token are
            // ignored. The first directory holding a matching file wins, and HashSet does not
            // define the order in which directories are tried.
            AssemblyName assemblyToLook = new AssemblyName(args.Name);
            string assemblyName = assemblyToLook.Name;

            lock (_lock) { 
            foreach (var path in DirectoryToSearchIn_)
            {
                string file = Path.Combine(path, assemblyName + ".dll");
                if (System.IO.File.Exists(file))
                {
                    logger.InfoFormat(source, "Load the assembly '"+assemblyName+"' from: " + file);
                    return Assembly.LoadFrom(file);
                }
            }
            }

            logger.DebugFormat(source, "The assembly '{0}' was not found", assemblyName);
            lock (_lock) {
            logger.DebugFormat(source, "DirectoryToSearchIn: " + string.Join(", ", DirectoryToSearchIn_));
            }

            //If we reach here, then we couldn't find the assembly file in any of the directories included
            return null;
            }
        }
}
