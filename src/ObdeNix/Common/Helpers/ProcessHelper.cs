using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ObdeNix.Common.Helpers
{
    /// <summary>
    /// Starts, finds and kills the program's helper processes (ObdeNix.Supervisor,
    /// ObdeNix.Command). A process is named without ".exe" and is found by its name and the
    /// folder its file stands in.
    /// </summary>
    public static class ProcessHelper
    {
        public static string GetCurrentProcessName()
        {
            return Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// A process whose file cannot be read, such as one running as administrator, counts as
        /// not in the folder.
        /// </summary>
        private static List<Process> FindProcesses(string processName, string folder, bool anyFolder)
        {
            var dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return Process.GetProcessesByName(processName).Where(p =>
            {
                try
                {
                    return anyFolder || string.Equals(Path.GetDirectoryName(p.MainModule.FileName), dir, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
        }

        public static bool IsProcessRunning(string processName, string folder, bool anyFolder)
        {
            return FindProcesses(processName, folder, anyFolder).Count > 0;
        }

        /// <summary>
        /// Kills every copy in the folder; with waitForExit it waits up to 5 seconds for each.
        /// </summary>
        public static void KillProcess(string processName, string folder, bool waitForExit)
        {
            foreach (var process in FindProcesses(processName, folder, false))
            {
                process.Kill();
                if (waitForExit)
                {
                    process.WaitForExit(5000);
                }
            }
        }

        public static void RunApplication(string processName, string folder, string args, bool runAsAdmin, bool forceStopIfRunning)
        {
            StartProcess(processName, folder, args, runAsAdmin, forceStopIfRunning, false);
        }

        /// <summary>
        /// Starts folder\processName.exe; nothing happens when the file is not there. With
        /// forceStopIfRunningOrRunningAsAdmin, copies already running from the folder are killed
        /// first. runAsAdmin asks Windows for elevation.
        /// </summary>
        public static void StartProcess(string processName, string folder, string args, bool runAsAdmin, bool forceStopIfRunningOrRunningAsAdmin, bool noWindow)
        {
            var file = Path.Combine(folder, processName + ".exe");
            if (!File.Exists(file))
            {
                return;
            }
            if (forceStopIfRunningOrRunningAsAdmin)
            {
                KillProcess(processName, folder, true);
            }
            Process.Start(new ProcessStartInfo(file, args)
            {
                WorkingDirectory = folder,
                UseShellExecute = runAsAdmin,
                Verb = runAsAdmin ? "runas" : "",
                CreateNoWindow = noWindow,
                WindowStyle = noWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            });
        }
    }
}
