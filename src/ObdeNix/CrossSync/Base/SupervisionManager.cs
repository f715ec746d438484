/*
 * Manages an external helper process, named by PROCESS_NAME, that runs from the application's base
 * directory. Start and Stop hand their work to a thread-pool task. Start first shuts down any
 * running copy and then launches a fresh one, passing the current domain's friendly name, a
 * display name and the pipe name as arguments. Shutdown first asks the process over a named pipe
 * to exit, and force-kills it only when that request throws or gets no "ok" reply. One lazily
 * created instance is reached through Instance.
 */
using System;
using System.Threading.Tasks;
using ObdeNix.Common.Helpers;
using SQLServer2MongoDb.Settings;

namespace ObdeNix.CrossSync.Base
{
    public class DebugException : Exception
    {
        public DebugException(string message) : base(message)
        {
        }

        /// <summary>
        /// Reports an empty stack trace, so anything reading StackTrace on this exception sees only
        /// the message.
        /// </summary>
        public override string StackTrace => "";
    }

    public class SupervisionManager
    {
        private const string PROCESS_NAME = "ObdeNix.Supervisor";
        private static SupervisionManager _instance;
        private string _supervisorNamedPipeServerId = "nextitreportpipe";

        public SupervisionManager()
        {
        }

        public void Start()
        {
            // Runs on a thread-pool task, so Start returns before the old process is gone or the
            // new one is launched; the kill step always precedes the launch.
            Task.Run(() =>
            {
                KillProcess();
                Run();
            });
        }

        public void Stop()
        {
            Task.Run(() =>
            {
                KillProcess();
            });
        }

        /// <summary>
        /// Same shutdown as Stop but on the calling thread, so the process has been handled when
        /// this returns.
        /// </summary>
        public void StopSync()
        {
            KillProcess();
        }

        public void Update(bool isStart)
        {
            if (isStart)
            {
                this.Start();
            }
            else
            {
                this.Stop();
            }
        }

        public void StartSupervisor()
        {
            // Does nothing when the UseSupervision setting is off.
            if (GeneralSetting.Instance.SettingData.UseSupervision)
            {
                this.Start();
            }
        }

        private void Run()
        {
            var pname = AppDomain.CurrentDomain.FriendlyName;
            var name = $"OBDENIX Report";
            // The result has the form --pname "<friendly name>" --name "OBDENIX Report" --pipe
            // "nextitreportpipe".
            var args = $"--pname \"{pname}\" --name \"{name}\" --pipe \"{_supervisorNamedPipeServerId}\"";
            ProcessHelper.RunApplication(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, args, false, true);
        }

        private void KillProcess()
        {
            try
            {
                using (var client = new NamedPipeClientHelper(_supervisorNamedPipeServerId, 500))
                {
                    var result = client.SendRequest("EXIT");
                    // Only an exact "ok" reply ends the shutdown here; any other reply, or an
                    // exception in the pipe attempt, goes on to the process check below.
                    if (result == "ok")
                    {
                        return;
                    }
                }
            }
            catch 
            {
            }
            try
            {
                // A kill is attempted only when a matching process is found, and any error from
                // the check or the kill is ignored.
                if (ProcessHelper.IsProcessRunning(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, false) == true)
                {
                    ProcessHelper.KillProcess(PROCESS_NAME, AppDomain.CurrentDomain.BaseDirectory, true);
                }
            }
            catch 
            {
            }
        }

        public static SupervisionManager Instance
        {
            get
            {
                // Created on first access and reused on every later access.
                if (_instance == null)
                {
                    _instance = new SupervisionManager();
                }
                return _instance;
            }
        }
    }
}
