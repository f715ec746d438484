/*
 * Lists the saved configs in a grid and lets the user view one config's queries or load it as the
 * current report list. The list is read once, when the window is built; a failed read shows the
 * error and leaves the grid empty. Get asks for confirmation, saves the chosen config's query
 * setting, reloads the query tabs, raises the group setting change and then closes.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for GetConfigWindow.xaml
    /// </summary>
    public partial class GetConfigWindow : Window
    {
        /// <summary>
        /// Bound to the grid as its items source and not read again while the window stays open.
        /// </summary>
        private List<Config> _configs;

        /// <summary>
        /// Lists the configs saved by SaveConfigWindow. Get replaces the whole report list with the
        /// chosen one and reloads the tabs.
        /// </summary>
        public GetConfigWindow()
        {
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            try
            {
                _configs = Config.LoadAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                _configs = new List<Config>();
            }
            this.configDataGrid.ItemsSource = _configs;
        }

        /// <summary>
        /// The message is shown here, so callers only need to check for null.
        /// </summary>
        private Config GetSelectedConfig()
        {
            var config = this.configDataGrid.SelectedItem as Config;
            if (config == null)
            {
                MessageBox.Show("Please select a config");
            }
            return config;
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            var config = GetSelectedConfig();
            if (config != null)
            {
                // With this window as Owner, the list stays above it; ShowDialog blocks until that
                // window is closed.
                new ConfigQueryListWindow(config) { Owner = this, Title = config.Name }.ShowDialog();
            }
        }

        private void GetButton_Click(object sender, RoutedEventArgs e)
        {
            var config = GetSelectedConfig();
            // The null check comes first and short-circuits, so config.Reports and config.Name are
            // never read without a selection.
            if (config == null || MessageBox.Show($"All reports will be replaced by the {config.Reports} reports of config \"{config.Name}\". Continue?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The config's setting is saved before the tabs are reloaded and the group change is
            // raised.
            AppSetting.Instance.Save(config.QuerySetting);
            Global.LayoutViewModel.LoadQueryTabs();
            GroupSetting.Instance.OnSettingChanged();
            this.Close();
        }
    }
}
