/*
 * Edits an existing query's settings on a deep copy, so the original QueryViewModel is untouched
 * by what is typed here. The copy is made and put into update mode in the Loaded handler.
 * Switching tabs triggers work: entering the Mapping tab reloads the mapping column infos and
 * entering the Mongo tab calls the connection info's OnTabEnter.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for SettingQueryUserControl.xaml
    /// </summary>
    public partial class SettingQueryUserControl : UserControl
    {
        #region Private Member

        private QueryViewModel _query;

        #endregion Private Member

        #region Constructors && Destructors

        public SettingQueryUserControl(QueryViewModel query)
        {
            _query = query;
            this.InitializeComponent();

            this.Loaded += SettingQueryUserControl_Loaded;
        }

        #endregion Constructors && Destructors

        #region Event Handler

        private void SettingQueryUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each Loaded event makes a new copy from _query and replaces the DataContext with it.
            var viewModel = Util.Util.DeepClone<QueryViewModel>(_query);
            viewModel.IsUpdateMode = true;
            this.DataContext = viewModel;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = sender as TabControl;
            // Returns on no selection or on an item that is not a TabItem, since the comparisons
            // below are against the named TabItems Mapping and Mongo.
            if (tabControl.SelectedItem == null || !(tabControl.SelectedItem is TabItem))
            {
                return;
            }

            // These calls run every time the tab is entered, not only the first time.
            if (tabControl.SelectedItem as TabItem == Mapping)
            {
                (this.DataContext as QueryViewModel).MappingInfo.LoadMappingColumnInfos();
            }
            else if (tabControl.SelectedItem as TabItem == Mongo)
            {
                (this.DataContext as QueryViewModel).MongoDBConnectionInfo.OnTabEnter();
            }
        }

        #endregion Event Handler
    }
}
