/*
 * Reads the text of a resource embedded in an assembly, loaded by file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValteTra.Helper
{
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// The text of the assembly's resource whose manifest name ends with resourceName.
        /// </summary>
        public static string GetResourceString(string assemblyPath, string resourceName)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            // First throws when no resource name matches. With several matches, the first in
            // manifest order is used. The match is a case-insensitive suffix, so "a.txt" also
            // matches "Data.a.txt".
            string name = assembly.GetManifestResourceNames().First(n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            using (Stream stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
