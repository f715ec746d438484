using SQLServer2MongoDb.Models;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SettingDestServerWindow.xaml
    /// </summary>
    public partial class SettingDestServerWindow : Window
    {
        /// <summary>
        /// True once Save is clicked; the caller then copies the edited connection into the
        /// checked reports.
        /// </summary>
        public bool IsSave { get; private set; }

        public SettingDestServerWindow(ChangeConnectionModel model)
        {
            InitializeComponent();
            this.DataContext = model;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            IsSave = true;
            this.Close();
        }
    }
}
