using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace instrumentation_setup
{
    /// <summary>
    /// Finds and closes the processes (IIS worker processes and others) that have files loaded
    /// which the installer is about to replace.
    /// </summary>
    public static class InUseDetection
    {
        private const int CLOSE_WAIT_MILLISECONDS = 5000;

        /// <summary>
        /// The processes, other than this one, that have any of the files loaded. Processes that
        /// cannot be inspected are passed over.
        /// </summary>
        public static IList<Process> GetProcessesUsingFiles(string[] files)
        {
            var paths = new HashSet<string>(files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            int self = Process.GetCurrentProcess().Id;
            var processes = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != self && LoadedFiles(process).Any(paths.Contains))
                    {
                        processes.Add(process);
                        continue;
                    }
                }
                catch (Exception)
                {
                }
                process.Dispose();
            }
            return processes;
        }

        /// <summary>
        /// Asks each process holding the files to close its main window, then ends it. Throws when
        /// a process is still holding them.
        /// </summary>
        public static void ShutDownApplications(string[] files)
        {
            foreach (Process process in GetProcessesUsingFiles(files))
            {
                using (process)
                {
                    Program.Log(string.Format("Closing {0}: {1}", process.ProcessName, process.Id));
                    if (!process.CloseMainWindow() || !process.WaitForExit(CLOSE_WAIT_MILLISECONDS))
                    {
                        process.Kill();
                        process.WaitForExit(CLOSE_WAIT_MILLISECONDS);
                    }
                }
            }

            // The processes may take a moment to let go of the files.
            Thread.Sleep(100);
            IList<Process> remaining = GetProcessesUsingFiles(files);
            if (remaining.Count > 0)
            {
                throw new InvalidOperationException("These applications could not be closed: " + string.Join(", ", remaining.Select(p => p.ProcessName + " (" + p.Id + ")")));
            }
        }

        /// <summary>
        /// The files mapped into the process: /proc/&lt;pid&gt;/maps where there is one, else its
        /// modules.
        /// </summary>
        private static IEnumerable<string> LoadedFiles(Process process)
        {
            string maps = "/proc/" + process.Id + "/maps";
            if (File.Exists(maps))
            {
                return File.ReadAllLines(maps).Where(line => line.Contains("/")).Select(line => line.Substring(line.IndexOf('/')));
            }
            return process.Modules.Cast<ProcessModule>().Select(module => module.FileName);
        }
    }
}
