/*
 * Puts keyboard focus in the name text box once the page has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query.Components
{
    public partial class QueryInfomationPageUserControl : UserControl
    {
        public QueryInfomationPageUserControl()
        {
            InitializeComponent();
            // Focus waits for Loaded because the box cannot take focus before it is part of the
            // visual tree.
            Loaded += QueryInfomationPageUserControl_Loaded;
        }

        private void QueryInfomationPageUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            txtName.Focus();
        }
    }
}
