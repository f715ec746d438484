using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using System;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SaveConfigWindow.xaml
    /// </summary>
    public partial class SaveConfigWindow : Window
    {
        /// <summary>
        /// The name starts as the name of the config the report list was last saved or got as.
        /// </summary>
        public SaveConfigWindow()
        {
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            this.nameTextBox.Text = AppSetting.Instance.QuerySetting.ConfigName;
            this.Loaded += (s, e) =>
            {
                this.nameTextBox.Focus();
                this.nameTextBox.SelectAll();
            };
        }

        /// <summary>
        /// Saves the whole report list under the name; a config of the same name (ignoring case)
        /// is replaced after asking.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = this.nameTextBox.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Please enter a config name");
                return;
            }
            try
            {
                var configs = Config.LoadAll();
                var old = configs.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (old != null)
                {
                    if (MessageBox.Show($"Config \"{old.Name}\" already exists. Replace it?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    configs.Remove(old);
                }

                AppSetting.Instance.QuerySetting.ConfigName = name;
                AppSetting.Instance.Save();
                configs.Add(new Config { Time = DateTime.Now, QuerySetting = AppSetting.Instance.QuerySetting });
                Config.SaveAll(configs);
                MessageBox.Show("Save config successful!");
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
