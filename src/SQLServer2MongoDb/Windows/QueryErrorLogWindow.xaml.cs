using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for QueryErrorLogWindow.xaml
    /// </summary>
    public partial class QueryErrorLogWindow : Window
    {
        /// <summary>
        /// Shows the query's error log as it is when opened, one line per error, oldest first.
        /// </summary>
        public QueryErrorLogWindow(QueryViewModel query)
        {
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            this.Title = $"Error log ({query.ErrorLogs.Count}) - {query.Query.Name}";
            this.logTextBox.Text = string.Join(Environment.NewLine, query.ErrorLogs.Select(x => x.Time + " - " + x.Content));
        }
    }
}
