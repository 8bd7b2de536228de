/*
 * Reads one zip entry as a single string, decoded as UTF-8 unless another encoding is given. It
 * returns null when the entry is absent, but a missing archive still throws.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using ValteTra.Helper;

namespace RemediationCommon.Helper
{
    public class ZipHelper
    {
        public static string GetEntryString(string sourceZipFile, string entryName, Encoding encoding = null)
        {
            if (encoding == null) encoding = Encoding.UTF8;
            using (var archive = ZipFile.OpenRead(sourceZipFile))
            {
                string result = null;
                using (Stream memoryStream = new MemoryStream())
                {
                    var entry = archive.GetEntry(entryName);
                    if (entry != null)
                    {
                        using (var entryStream = entry.Open())
                        {
                            result = encoding.GetString(entryStream.GetBytes());
                        }
                    }
                }
                // The string is fully built before the archive is disposed, so it stays valid
                // after the file handle is released.
                return result;
            }
        }        
    }
}
