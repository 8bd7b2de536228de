using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValteTra.Helper
{
    public static class DirectoryHelper
    {
        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// The name of the last folder of the path: "C:\a\b\" gives "b".
        /// </summary>
        public static string GetLastChild(string path)
        {
            return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// The folders above the path, nearest first.
        /// </summary>
        public static IEnumerable<string> GetParentDirectories(string path)
        {
            string parent = Path.GetDirectoryName(path);
            while (!string.IsNullOrEmpty(parent))
            {
                yield return parent;
                parent = Path.GetDirectoryName(parent);
            }
        }

        /// <summary>
        /// The files under the folder, sorted by path so that the order does not depend on the file system.
        /// </summary>
        public static IEnumerable<string> ListFiles(string dir, string pattern = "*.*", SearchOption option = SearchOption.AllDirectories)
        {
            return Directory.GetFiles(dir, pattern, option).OrderBy(f => f, System.StringComparer.Ordinal).ToList();
        }

        public static void CopyAll(string source, string destination, bool overwrite)
        {
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyAll(dir, Path.Combine(destination, Path.GetFileName(dir)), overwrite);
            }
        }

        /// <summary>
        /// Deletes everything under the folder, read-only files included, and the folder itself
        /// when deleteRootDirectory is set. A missing folder is no error.
        /// </summary>
        public static void ForceDeleteDirectory(string dir, bool deleteRootDirectory)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                Directory.Delete(sub, true);
            }
            if (deleteRootDirectory)
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
