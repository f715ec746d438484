using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SubQueryInfoWindow.xaml
    /// </summary>
    public partial class SubQueryInfoWindow : Window
    {
        /// <summary>
        /// A sub query has no tab of its own, so its tab body (logs, status and commands) is shown
        /// here; while it is open, the query's own dialogs belong to this window.
        /// </summary>
        public SubQueryInfoWindow(QueryViewModel subQuery)
        {
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            this.Title = subQuery.Query.Name;
            this.DataContext = subQuery;
            subQuery.ParentWindow = this;
            this.Closed += (s, e) => subQuery.ParentWindow = null;
        }
    }
}
