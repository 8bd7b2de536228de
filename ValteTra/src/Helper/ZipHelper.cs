using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ValteTra.Helper
{
    /// <summary>
    /// Zip archives whose entry names may use '\' as the folder separator.
    /// </summary>
    public static class ZipHelper
    {
        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// The names of the file entries.
        /// </summary>
        public static IEnumerable<string> EnumerateZipArchiveEntries(string archiveName)
        {
            return EntryNames(archiveName).Where(name => !name.EndsWith("\\") && !name.EndsWith("/"));
        }

        /// <summary>
        /// The folder of each entry, ending in its separator; a folder entry is its own folder.
        /// </summary>
        public static IEnumerable<string> EnumerateZipArchiveDirectories(string archiveName)
        {
            return EntryNames(archiveName).Select(name => name.Substring(0, name.LastIndexOfAny(Separators) + 1)).Where(dir => dir.Length > 0);
        }

        public static void ExtractArchive(string archiveName, string destFolder, bool overwrite)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archiveName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(destFolder, entry.FullName.Replace('\\', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length > 0 && !entry.FullName.EndsWith("\\"))
                    {
                        entry.ExtractToFile(path, overwrite);
                    }
                }
            }
        }

        private static IEnumerable<string> EntryNames(string archiveName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archiveName))
            {
                return archive.Entries.Select(entry => entry.FullName).ToList();
            }
        }
    }
}
