// Stand-in for WiX's Microsoft.Deployment.Compression.Cab (not served as a package).
// Only the members that ValteTra's CabHelper calls; the work is handed on to Debian's cabextract.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression
{
    public class ArchiveException : IOException
    {
        public ArchiveException(string message) : base(message) { }
    }
}

namespace Microsoft.Deployment.Compression.Cab
{
    public class CabFileInfo
    {
        public CabFileInfo(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public class CabInfo
    {
        private readonly string _path;

        public CabInfo(string path) { _path = path; }

        public void Unpack(string destDirectory)
        {
            Run("-q", "-d", destDirectory, _path);
        }

        public IList<CabFileInfo> GetFiles()
        {
            // "cabextract -l" prints a table whose rows end in " | <file name>".
            var files = new List<CabFileInfo>();
            foreach (string line in Run("-l", _path).Split('\n'))
            {
                string[] columns = line.Split('|');
                if (columns.Length == 3 && columns[0].Trim().Length > 0 && char.IsDigit(columns[0].Trim()[0]))
                    files.Add(new CabFileInfo(columns[2].Trim()));
            }
            return files;
        }

        private static string Run(params string[] args)
        {
            var info = new ProcessStartInfo("cabextract")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // cabextract is not under MONO_IOMAP: Windows separators in the paths become the platform's.
            info.Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a.Replace('\\', Path.DirectorySeparatorChar) + "\""));
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new ArchiveException(error.Trim());
                return output;
            }
        }
    }
}
