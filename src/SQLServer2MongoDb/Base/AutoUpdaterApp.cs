using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Checks for updates through the update host, ObdeNix.Report.Update.exe beside the exe: it is
    /// started with this program's name and version, and each line it writes is shown through the
    /// messager; a non-zero exit code shows its last line as an error. The update host does the
    /// download and the install itself.
    /// </summary>
    public class AutoUpdaterApp
    {
        private readonly IMessager _messager;
        private readonly object _lock = new object();
        private Timer _timer;

        public string CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public AutoUpdaterApp(IMessager messager)
        {
            _messager = messager;
        }

        /// <summary>
        /// Checks a minute after the start, then once a day.
        /// </summary>
        public void Start()
        {
            _timer = new Timer(_ => CheckForUpdateProc(false), null, TimeSpan.FromMinutes(1), TimeSpan.FromDays(1));
        }

        /// <summary>
        /// isManual is true when the user asked: only then is "Checking for updates..." shown, and
        /// cleared again when the update host has nothing to say. Without the update host nothing
        /// happens; the update button tells the user itself.
        /// </summary>
        public void CheckForUpdateProc(bool isManual)
        {
            var updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObdeNix.Report.Update.exe");
            if (!File.Exists(updaterPath))
            {
                return;
            }
            lock (_lock)
            {
                try
                {
                    if (isManual)
                    {
                        _messager.ShowMessage("Checking for updates...");
                    }
                    var info = new ProcessStartInfo(updaterPath, $"--pname \"{AppDomain.CurrentDomain.FriendlyName}\" --version \"{CurrentVersion}\"")
                    {
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    };
                    using (var process = Process.Start(info))
                    {
                        string line, lastLine = "";
                        while ((line = process.StandardOutput.ReadLine()) != null)
                        {
                            if (line.Trim().Length > 0)
                            {
                                lastLine = line.Trim();
                                _messager.ShowMessage(lastLine);
                            }
                        }
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            _messager.ShowMessage(lastLine.Length > 0 ? lastLine : "Update check failed", true);
                        }
                        else if (isManual && lastLine.Length == 0)
                        {
                            _messager.ShowMessage(null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _messager.ShowMessage("Update check failed: " + ex.Message, true);
                }
            }
        }
    }
}
