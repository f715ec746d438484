using SQLServer2MongoDb.Settings;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ConfigQueryListWindow.xaml
    /// </summary>
    public partial class ConfigQueryListWindow : Window
    {
        ObservableCollection<ConfigQuery> _queries = new ObservableCollection<ConfigQuery>();

        /// <summary>
        /// Only entries of query type Main are listed. Entries of other types from the config are
        /// not shown in the grid.
        /// </summary>
        public ConfigQueryListWindow(Config config)
        {
            InitializeComponent();
            foreach (var query in config.QuerySetting.QueryList)
            {
                if (query.Query.QueryType == Base.Enum.QueryTypeEnum.Main)
                {
                    this._queries.Add(new ConfigQuery(query, 0, null));
                }
            }
            this.dg.ItemsSource = this._queries;
        }
    }
}
