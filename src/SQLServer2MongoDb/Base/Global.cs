using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Windows;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System.Collections.Generic;
using System.Windows;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// What the whole program shares: the main window, the tab view model, the script engines'
    /// global variables, the web server switch and the updater. The window and view model are kept
    /// in fields of type object, so this class also loads where WPF is absent.
    /// </summary>
    public static class Global
    {
        private static object _mainWindow;
        private static object _layoutViewModel;

        public static Dictionary<string, object> GlobalVars = new Dictionary<string, object>();

        public static bool IsAppClosing;

        public static AutoUpdaterApp AutoUpdaterApp;

        public static MainWindow MainWindow
        {
            get => (MainWindow)_mainWindow;
            set => _mainWindow = value;
        }

        public static LayoutViewModel LayoutViewModel
        {
            get => (LayoutViewModel)_layoutViewModel;
            set => _layoutViewModel = value;
        }

        /// <summary>
        /// Starts the web server on the port of the general settings, when they turn it on.
        /// </summary>
        public static void StartWebServer()
        {
            if (GeneralSetting.Instance.SettingData.RunApiServer)
            {
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
        }

        public static void StopWebServer()
        {
            MyHttpServer.Instance.Stop();
        }

        public static void StartAutoUpdate(IMessager messager)
        {
            AutoUpdaterApp = new AutoUpdaterApp(messager);
            AutoUpdaterApp.Start();
        }

        /// <summary>
        /// Shows the group dialog at the given offset from the main window and returns the group
        /// it made, or the group passed in when it was closed without OK.
        /// </summary>
        public static GroupInfo ShowGroupInfoWindow(GroupInfo group, Point offset)
        {
            var window = new GroupInfoWindow(group)
            {
                Owner = MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = MainWindow.Left + offset.X,
                Top = MainWindow.Top + offset.Y
            };
            window.ShowDialog();
            return window.Group;
        }
    }
}
