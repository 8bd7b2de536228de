/*
 * Appends the indented content as one line to a file, creating the file if needed; null content
 * still opens and creates the file.
 */
using System.IO;

namespace ValteTra.Helper
{
    public class ExportHelper
    {
        public static void ExportToFile(string content, string fileName)
        {
            using (var sw = new StreamWriter(fileName, true)) {
                if (content != null) {
                    sw.WriteLine(content.Indent());
                }
            }
        }
    }
}
