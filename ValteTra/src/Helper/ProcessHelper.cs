using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using ValteTra.Helper.Log;

namespace ValteTra.Helper
{
    public static class ProcessHelper
    {
        private static readonly Type _source = typeof(ProcessHelper);

        /// <summary>
        /// Terminates a process and returns whether success.
        /// </summary>
        public static bool Terminate(this Process p, uint uExitCode, int? milliseconds = null)
        {
            if (p.HasExited)
                return true;
            // Unix: the process is killed, without an exit code of its own, and is watched until it
            // is gone, as another process's child cannot be waited for.
            if (EnvironmentHelper.IsUnix)
            {
                p.Kill();
                var watch = Stopwatch.StartNew();
                while (!p.HasExited && (!milliseconds.HasValue || watch.ElapsedMilliseconds < milliseconds.Value))
                    System.Threading.Thread.Sleep(50);
                return p.HasExited;
            }
            if (!ValteTra.NativeCode.Kernel32.TerminateProcess(p.Handle, uExitCode))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (!milliseconds.HasValue)
                p.WaitForExit();
            else
                p.WaitForExit(milliseconds.Value);
            // With a timeout, this may be false while the process is still shutting down.
            return p.HasExited;
        }

        public static string GetVersion(this Process p)
        {
            try
            {
                return p.MainModule.FileVersionInfo.FileVersion;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the file path of the specified process
        /// </summary>
        /// <param name="p">The process</param>
        /// <returns>The file path</returns>
        /// <exception cref="ArgumentException">Thrown if the process is not found</exception>
        /// <exception cref="Exception">Thrown if the file path of the process cannot be retrieved</exception>
        public static string GetFullPath(this Process p)
        {
            if (EnvironmentHelper.IsUnix)
            {
                return GetUnixImagePath(p);
            }
            // Paths longer than 1024 characters make the call fail, which throws a Win32Exception.
            var fileNameBuilder = new StringBuilder(1024);
            uint bufferSize = (uint)fileNameBuilder.Capacity;
            if (!ValteTra.NativeCode.Kernel32.QueryFullProcessImageName(p.Handle, 0, fileNameBuilder, ref bufferSize))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return fileNameBuilder.ToString();
        }

        /// <summary>
        /// Get the file path of the specified process or log an error
        /// </summary>
        /// <param name="p">The process</param>
        /// <param name="path">The path that could be set to null in case of error</param>
        /// <returns>True if the path is found, false otherwise</returns>
        public static bool TryGetFullPath(this Process p, out string path)
        {
            try
            {
                path = GetFullPath(p);
                return true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, string.Format("Failed to get the full path of the process {0}", p.Id), ex);
                path = null;
                return false;
            }
        }

        /// <summary>
        /// Try to get current process name, do not throw exception 
        /// </summary>
        public static string TryGetCurrentProcessName()
        {
            string processName = null;
            try
            {
                processName = Process.GetCurrentProcess().MainModule.ModuleName;
            }
            catch (Exception e)
            {
                // The message is a format string but is passed without arguments, so "{0}" appears
                // literally.
                CallbackLogManager.Instance.Error(_source, "Failed to get name of current process {0}", e);
            }
            return processName;
        }

        /// <summary>
        /// Get process with the specified id or log an error
        /// </summary>
        /// <param name="pid">The process id</param>
        /// <returns>The process or null if cannot be found</returns>
        public static Process GetProcessById(int pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, string.Format("Failed to get process for pid {0}", pid), ex);
                return null;
            }
        }

        /// <summary>
        /// Get processes with the specified executable file name
        /// </summary>
        /// <param name="executable">The executable file name or full path</param>
        public static IEnumerable<Process> GetProcessByPath(this string executable)
        {
            string processName = Path.GetFileNameWithoutExtension(executable);
            bool isFullPath = PathHelper.IsPathRooted(executable);

            // Unix: programs run under mono are all named after mono, so every process is matched
            // by its image path; a Windows path's separators become the platform's.
            if (EnvironmentHelper.IsUnix)
            {
                executable = executable.Replace('\\', Path.DirectorySeparatorChar);
                foreach (var p in Process.GetProcesses())
                {
                    string path;
                    try
                    {
                        path = GetUnixImagePath(p);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if ((isFullPath && string.Compare(path, executable, true) == 0) || (!isFullPath && string.Compare(Path.GetFileNameWithoutExtension(path), processName, true) == 0))
                        yield return p;
                }
                yield break;
            }

            // Matching is by process name first; for a full path, each candidate's image path is
            // then compared ignoring case, and processes whose path cannot be read are skipped.
            foreach (var p in Process.GetProcessesByName(processName))
            {
                string path = null;
                if(isFullPath)
                    TryGetFullPath(p, out path);

                if ((isFullPath && string.Compare(path, executable, true) == 0) || (!isFullPath && string.Compare(p.ProcessName, processName, true) == 0))
                    yield return p;
            }
        }

        /// <summary>
        /// The file that the process runs; for a program run under mono, the assembly that mono
        /// runs.
        /// </summary>
        private static string GetUnixImagePath(Process p)
        {
            string proc = "/proc/" + p.Id + "/";
            string image = Mono.Unix.UnixPath.ReadLink(proc + "exe");
            if (Path.GetFileName(image).StartsWith("mono", StringComparison.Ordinal))
            {
                string assembly = File.ReadAllText(proc + "cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-") && (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)));
                if (assembly != null)
                {
                    image = Path.Combine(Mono.Unix.UnixPath.ReadLink(proc + "cwd"), assembly);
                }
            }
            return image;
        }

        public static int RunProcess(string processPath, string processArguments = "")
        {
            Process process = new Process();
            process.StartInfo.FileName = processPath;
            process.StartInfo.Arguments = processArguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Output and error are redirected and read in the background, then dropped, so a
            // child that writes more than the pipe buffer holds does not block.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }

        public static List<Process> TakeProcsSnapshot(List<string> procsNames)
        {
            var procsSnapshot = new List<Process>();
            foreach (var procName in procsNames)
            {
                Process procSnapshot = ProcessHelper.TakeProcSnapshot(procName);
                if (procSnapshot != null)
                    procsSnapshot.Add(procSnapshot);
            }
            return procsSnapshot;
        }

        public static Process TakeProcSnapshot(String procName)
        {
            // Only the first process with that name is kept, so other instances are ignored.
            var proc = Process.GetProcessesByName(procName).FirstOrDefault();
            if (proc == null)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "{0} not found", procName);
            }
            else
            {
                CallbackLogManager.Instance.DebugFormat(_source, "process ==> ID {0} , StartTime {1} , Name {2}", proc.Id, proc.StartTime, proc.ProcessName);
            }
            return proc;
        }

        public static bool Compare(this Process p1, Process p2)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Checking if two processes are equal");
            // PID and start time are compared together because PIDs can be reused after a process
            // exits.
            if(p1 == null || p2 == null || p1.Id != p2.Id ||  p1.StartTime != p2.StartTime)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "processes {0} have different PID or/and different StartTime", p1?.ProcessName);
                return false;
            }
            return true;
        }

        public static bool KillProcIfRunning(string procName)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Make sure that service process {0} down, Kill if necessary", procName);
            // Already programmed the StopService. Here is the fail-safe to kill if service wasn't properly stopped
            var shortProcName = Path.GetFileNameWithoutExtension(procName);
            var procs = Process.GetProcessesByName(shortProcName);
            if (procs.Length == 0)
            {
                return true;
            }
            try
            {
                foreach (Process proc in procs)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "Killing {0}, Id {1}", proc.ProcessName, proc.Id);
                    // Waits up to 10 seconds per process; the first exception stops the loop and
                    // leaves the remaining processes alone.
                    proc.Terminate(0, 10000);
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to kill process - exception={0}", ex.ToString());
                return false;
            }

            return true;
        }

        public static string GetProcessCommandLineArguments(this System.Diagnostics.Process process)
        {
            try
            {
                // The PID is an integer, so building the WQL query by concatenation cannot inject
                // text.
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
                using (var objects = searcher.Get())
                {
                    var processObject = objects.Cast<ManagementBaseObject>().SingleOrDefault();
                    return processObject?["CommandLine"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to get process arguments - exception={0}", ex.ToString());
                // Errors return an empty string, while a missing process returns null.
                return "";
            }
        }     
    }
}
