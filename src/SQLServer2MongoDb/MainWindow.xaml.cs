/*
 * Main window startup loads settings in the constructor and requests shutdown if they fail to
 * load. On Loaded it starts the script engines, the layout view model, the report and query
 * services, the web server, auto-update and the supervisor, and backs up the config file. A
 * background thread wakes every minute to check for the 4:00 restart and about hourly deletes
 * report files older than 12 hours. A restart waits until no query is running, marks the app as
 * closing, stops the web server, launches a new instance with "-auto-restart" and kills the
 * current process. If the launch fails, the flags are reset and a forced retry happens on the next
 * tick. The window also keeps tab drag-reordering in step across the saved query list, the
 * displayed tabs and the query tabs, runs the update check and shows status messages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ObdeNix.CrossSync.Base;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Settings;
using MongoDB.Driver;
using SQLServer2MongoDb.WebServer;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using System.Linq;
using System.Data.Common;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObdeNix.Report.Helpers;
using System.ComponentModel;
using ObdeNix.Report.Services;

namespace SQLServer2MongoDb
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMessager
    {
        /// <summary>
        /// Set once a restart thread has been started, which keeps the minute loop from starting
        /// another; reset to false when a restart attempt fails.
        /// </summary>
        private bool isStartRetartApp = false;
        /// <summary>
        /// Set after a failed restart so the next minute tick retries whatever the time.
        /// </summary>
        private bool isForceRetartApp = false;

        public MainWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent; if settings fail to load it requests shutdown, yet
            // the constructor still goes on.
            InitializeAll();
            this.Title += GetRunningVersion();
            this.Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private string GetRunningVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return " - " + version.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MyHttpServer.Instance.Stop();
        }

        private void InitializeAll()
        {
            Global.MainWindow = this;
            if (AppSetting.Instance.Load() == false)
            {
                Application.Current.Shutdown();
                return;
            }
        }

        private void UpdateStyles()
        {
            this.layoutTypeContainer.Background = this.mainMenu.Background;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CSharpScriptEngine.Initialize();
            CSharpScriptEngine2.Initialize();
            this.UpdateStyles();
            Global.LayoutViewModel = new LayoutViewModel();
            ReportService.Start();
            // QueryService is given the view model's QueryTabs, so the view model must be created
            // on the line before.
            QueryService.Instance.Start(Global.LayoutViewModel.QueryTabs);
            this.DataContext = Global.LayoutViewModel;
            StartWorkingThread();
            Global.StartWebServer();
            Global.StartAutoUpdate(this);
            ObdeNix.CrossSync.Base.SupervisionManager.Instance.StartSupervisor();
            BackupConfigFile();
            LogWriter.WriteLogToFile(LogTypeEnum.Info, $"Start app at version {Global.AutoUpdaterApp.CurrentVersion}, in {AppDomain.CurrentDomain.BaseDirectory}");
        }

        private void BackupConfigFile()
        {
            try
            {
                // Backups live in BkConfig under the base directory, each named by the local time
                // it was made as dd_MM_yyyy_HH_mm_ss.conf.
                var backupFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BkConfig");
                if (!Directory.Exists(backupFolderPath))
                {
                    Directory.CreateDirectory(backupFolderPath);
                }
                var curDate = DateTime.Now;
                var oldFiles = Directory.GetFiles(backupFolderPath);
                foreach (var oldFile in oldFiles)
                {
                    // The file name is taken as the last path segment; if splitting on the
                    // platform separator gives one piece, backslash and then slash are tried.
                    var splits = oldFile.Split(Path.DirectorySeparatorChar);
                    if (splits.Length == 1)
                    {
                        splits = oldFile.Split('\\');
                    }
                    if (splits.Length == 1)
                    {
                        splits = oldFile.Split('/');
                    }
                    // Files whose names don't parse back to a time with this pattern are left
                    // alone.
                    if (DateTime.TryParseExact(splits[splits.Length - 1].Replace(".conf", ""), "dd_MM_yyyy_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                    {
                        // Deletes backups older than 10 days, but only when the folder held more
                        // than 10 files at listing time; that count is not updated as files are
                        // deleted.
                        if ((curDate - dt).TotalDays > 10 && oldFiles.Length > 10)
                        {
                            File.Delete(oldFile);
                        }
                        // Any backup under 2 hours old stops the method with no new copy, so files
                        // later in the list are not pruned on this run.
                        if ((curDate - dt).TotalHours < 2)
                        {
                            return;
                        }
                    }
                }
                // Any error while backing up is swallowed.
                string newFilePath = Path.Combine(backupFolderPath, curDate.ToString("dd_MM_yyyy_HH_mm_ss")) + ".conf";
                File.Copy(AppSetting.Instance.AppDataFilePath, newFilePath);
            }
            catch
            {

            }
        }

        private void StartWorkingThread()
        {
            Thread tr = new Thread(new ThreadStart(WorkingThread));
            // A background thread, so it doesn't keep the process alive at exit.
            tr.IsBackground = true;
            
            tr.Start();
        }

        private void WorkingThread()
        {
            // Starting at 59 makes the first increment reach 60, so report cleanup runs after the
            // first one-minute sleep and then every 60 ticks.
            var count = 59;
            while (true)
            {
                Thread.Sleep(60000);
                // The time check is skipped while a restart thread is pending.
                if (isStartRetartApp == false)
                {
                    if (AutoRestartApp())
                    {
                        isStartRetartApp = true;
                    }
                }
                count++;
                if (count == 60) //1 hour
                {
                    count = 0;
                    AutoDeleteReportFile();
                }
            }
        }

        private void AutoDeleteReportFile()
        {
            try
            {
                var dirPath = ReportFileHelper.DirectoryPath;
                if (!Directory.Exists(dirPath))
                {
                    return;
                }
                // Files created more than 12 hours ago (UTC) are deleted; a failure on one file is
                // logged and the loop goes on with the rest.
                var deleteTimeCompareUtc = DateTime.UtcNow.AddHours(-12);
                var files = Directory.GetFiles(dirPath);
                foreach (var file in files)
                {
                    try
                    {
                        if (File.GetCreationTimeUtc(file) < deleteTimeCompareUtc)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLogToFile(LogTypeEnum.Error, "AutoDeleteReportFile: " + file + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLogToFile(LogTypeEnum.Error, "AutoDeleteReportFile: " + ex.Message);
            }
        }

        private bool AutoRestartApp()
        {
            var curDate = DateTime.Now;
            // Ticks come about once a minute, so a scheduled restart needs a tick to fall inside
            // the 4:00 minute.
            if ((curDate.Hour == 4 && curDate.Minute == 0) || //restart at 4am
                isForceRetartApp == true)
            {
                if (AutoRestartAppThread() == true)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// When auto restart is disabled, this returns false, so the next 4:00 check looks at the
        /// setting again.
        /// </summary>
        private bool AutoRestartAppThread()
        {
            if (GeneralSetting.Instance.SettingData.AutoRestartApp == false)
            {
                return false;
            }
            // Polls once a second, waiting a further 5 seconds each time a query is still running.
            Thread tr = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    if (QueryService.Instance.IsHasQueryRunning() == true)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    break;
                }

                // If IsAppClosing is already set, this thread ends without restarting and
                // isStartRetartApp stays true.
                if (Global.IsAppClosing == true)
                {
                    return;
                }
                Global.IsAppClosing = true;

                while (true)
                {
                    // Holds the restart until the clock is past minute zero of the hour.
                    if (DateTime.Now.Minute < 1)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    break;
                }
                if (RestartApp() == true)
                {
                    return;
                }
                // On failure the flags are cleared and the force flag set, so the next minute tick
                // starts a new attempt at once.
                this.isStartRetartApp = false;
                Global.IsAppClosing = false;
                this.isForceRetartApp = true;
            }));
            tr.IsBackground = true;
            tr.Start();
            return true;
        }

        private bool RestartApp()
        {
            LogWriter.WriteLogToFile(LogTypeEnum.Info, "Auto restart app");
            try
            {
                // The web server is stopped before the new instance is launched and started again
                // only if the launch throws.
                Global.StopWebServer();
            }
            catch { }

            try
            {
                // "-auto-restart" makes the new instance skip the duplicate-instance check in
                // App.OnStartup.
                Process.Start(System.Windows.Forms.Application.ExecutablePath, "-auto-restart"); // to start new instance of application                                     
            }
            catch
            {
                try
                {
                    Global.StartWebServer();
                }
                catch { }
                return false;
            }

            // After a one-second pause the window is closed and the process killed; true is
            // returned even if that throws.
            Thread.Sleep(1000);

            try
            {
                Process.GetCurrentProcess().CloseMainWindow();
                Process.GetCurrentProcess().Kill();
            }
            catch { }
            return true;
        }

        private void TabItem_Drag(object sender, MouseEventArgs e)
        {
            var tab = e.Source as TabItem;
            if (tab == null)
            {
                return;
            }
            if (Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed)
            {
                DragDrop.DoDragDrop(tab, tab, DragDropEffects.All);
            }
        }

        private void TabItem_Drop(object sender, DragEventArgs e)
        {
            var targetTab = e.Source as TabItem;
            var sourceTab = e.Data.GetData(typeof(TabItem)) as TabItem;
            if (sourceTab == null)
            {
                return;
            }
            if (targetTab == null)
            {
                return;
            }
            if (targetTab.Equals(sourceTab))
            {
                return;
            }
            var target = targetTab.Content as QueryViewModel;
            var src = sourceTab.Content as QueryViewModel;
            if (target == null || src == null)
            {
                return;
            }
            // The same move is applied to three lists in turn: the saved QueryList, then
            // DisplayQueryTabs, then QueryTabs. Each removes the source and inserts at the
            // target's original index. Example: source 3 and target 1 moves the item to 1 and
            // shifts the old 1 and 2 down.
            var targetIndex = AppSetting.Instance.QuerySetting.QueryList.FindIndex(x => x.Query.Id == target.Query.Id);
            var sourceIndex = AppSetting.Instance.QuerySetting.QueryList.FindIndex(x => x.Query.Id == src.Query.Id);
            // A tab missing from a list ends the move there, leaving the later lists in their old
            // order.
            if (targetIndex == -1 || sourceIndex == -1)
            {
                return;
            }
            var tabTarget = AppSetting.Instance.QuerySetting.QueryList[sourceIndex];
            AppSetting.Instance.QuerySetting.QueryList.RemoveAt(sourceIndex);
            AppSetting.Instance.QuerySetting.QueryList.Insert(targetIndex, tabTarget);
            AppSetting.Instance.Save();

            targetIndex = Global.LayoutViewModel.FindDisplayQueryIndex(target);
            sourceIndex = Global.LayoutViewModel.FindDisplayQueryIndex(src);
            if (targetIndex == -1 || sourceIndex == -1)
            {
                return;
            }
            var dispTabTarget = Global.LayoutViewModel.DisplayQueryTabs[sourceIndex];
            Global.LayoutViewModel.DisplayQueryTabs.RemoveAt(sourceIndex);
            Global.LayoutViewModel.DisplayQueryTabs.Insert(targetIndex, dispTabTarget);
            // Reselects the moved tab at its new position.
            Global.LayoutViewModel.SelectedQueryTabIndex = Global.LayoutViewModel.FindDisplayQueryIndex(dispTabTarget);

            targetIndex = Global.LayoutViewModel.QueryTabs.FindIndex(x => x.Query.Id == target.Query.Id);
            sourceIndex = Global.LayoutViewModel.QueryTabs.FindIndex(x => x.Query.Id == src.Query.Id);
            if (targetIndex == -1 || sourceIndex == -1)
            {
                return;
            }
            var queryTabTarget = Global.LayoutViewModel.QueryTabs[sourceIndex];
            Global.LayoutViewModel.QueryTabs.RemoveAt(sourceIndex);
            Global.LayoutViewModel.QueryTabs.Insert(targetIndex, queryTabTarget);
        }

        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The check needs the updater executable next to the app; the button stays disabled
            // while the check runs on the thread pool.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObdeNix.Report.Update.exe")) == false)
            {
                MessageBox.Show("ObdeNix.Report.Update.exe file not found, please download the latest installation file");
                return;
            }
            var btn = sender as Button;
            btn.IsEnabled = false;
            await Task.Run(() =>
            {
                Global.AutoUpdaterApp.CheckForUpdateProc(true);
            });
            btn.IsEnabled = true;
        }

        public void ShowMessage(string msg, bool isError = false)
        {
            try
            {
                // BeginInvoke marshals to the UI thread so any thread may call this; an empty
                // message hides the menu item, errors show in red and other messages in green.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.updateMsgMenuItem.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
                    if (isError)
                    {
                        this.updateMsgTxt.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else
                    {
                        this.updateMsgTxt.Foreground = System.Windows.Media.Brushes.Green;
                    }
                    this.updateMsgTxt.Text = msg;
                }));
            }
            catch (Exception)
            {

            }
        }
    }
}
