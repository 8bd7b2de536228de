/*
 * Reports the location, directory and version of the assembly that calls each method, and the
 * version of the process entry assembly. Inside these methods, GetCallingAssembly names the caller
 * of the helper, not this assembly.
 */
using System;
using System.Reflection;
using System.IO;

namespace ValteTra.Helper
{
    public class AssemblyHelper
    {
        public static string GetCallingAssemblyPath()
        {
            string assemblyPath = null;
            string location = Assembly.GetCallingAssembly().Location;
            if (!String.IsNullOrEmpty(location))
            {
                assemblyPath = location;
            }
            return assemblyPath;
        }

		public static string GetCallingAssemblyDirectoryPath()
		{
			string filePath = Assembly.GetCallingAssembly().Location;
			
			return Path.GetDirectoryName(filePath);			
		}

		public static string GetCallingAssemblyVersion()
		{
			return Assembly.GetCallingAssembly().GetName().Version.ToString();
		}

		public static string GetEntryAssemblyVersion()
		{
			var entryAssembly = Assembly.GetEntryAssembly();
			if (entryAssembly == null)
			{
				// GetEntryAssembly is null when the process was started from unmanaged code, so a
				// fixed marker string is returned in place of a version.
				return "__unmanaged_code";
			}

			return entryAssembly.GetName().Version.ToString();
		}
    }
}
