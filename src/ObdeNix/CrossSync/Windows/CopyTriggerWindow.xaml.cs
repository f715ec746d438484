/*
 * Lists the open main-type query tabs and lets the user pick one trigger from any of them to copy.
 * The window preselects the query of the active tab, and selecting a query fills the grid with
 * Clone() results of that query's triggers. For the active query these come from the collection
 * passed to the constructor, and for any other query they come from that query's stored
 * Trigger.Triggers. The button stores the chosen grid row in SelectedTrigger and closes, so a
 * caller reads SelectedTrigger after the window has closed.
 */
using SQLServer2MongoDb.Base;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Windows
{
    public partial class CopyTriggerWindow : Window
    {
        private Guid _currentQueryId = Guid.Empty;
        /// <summary>
        /// Triggers of the query in the active tab, shown in place of that query's stored triggers;
        /// may be null.
        /// </summary>
        private ObservableCollection<TriggerInfoModel> _currentQueryTriggers;
        /// <summary>
        /// Set only by Button_Click, so it stays null if the window closes without a confirmed
        /// pick.
        /// </summary>
        public TriggerInfoModel SelectedTrigger { get; private set; }

        public CopyTriggerWindow(ObservableCollection<TriggerInfoModel> currentQueryTriggers)
        {
            _currentQueryTriggers = currentQueryTriggers;
            InitializeComponent();
            InitializeAll();
        }

        private void InitializeAll()
        {
            InitializeQueryListView();
        }

        private void InitializeQueryListView()
        {
            // Only main queries are listed; tabs of other query types are skipped, so the selected
            // tab may have no entry in the list.
            var queryTabs = Global.LayoutViewModel.DisplayQueryTabs;
            var sources = new List<QueryInfo>();
            foreach (var tab in queryTabs)
            {
                if (tab.Query.QueryType == SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Main)
                {
                    sources.Add(new QueryInfo(tab.Query.Id, tab.Query.Name));
                }
            }
            queryListView.ItemsSource = sources;
            // The handler is attached before SelectedItem is set below, so the preselection runs
            // it and fills the grid when the window opens.
            queryListView.SelectionChanged += QueryListView_SelectionChanged;
            // SelectedQueryTabIndex indexes every tab, not just the main ones, so it is checked
            // against queryTabs.Count.
            if (Global.LayoutViewModel.SelectedQueryTabIndex < queryTabs.Count)
            {
                _currentQueryId = queryTabs[Global.LayoutViewModel.SelectedQueryTabIndex].Query.Id;
                queryListView.SelectedItem = sources.Find(x => x.Id == _currentQueryId);
            }
        }

        /// <summary>
        /// Returns the first tab whose query name matches exactly, or null when no tab matches.
        /// </summary>
        private QueryViewModel FindQueryByName(string name)
        {
            var queryTabs = Global.LayoutViewModel.DisplayQueryTabs;
            foreach (var tab in queryTabs)
            {
                if (tab.Query.Name == name)
                {
                    return tab;
                }
            }
            return null;
        }

        private void QueryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grid is cleared first, so every early return below leaves it empty.
            triggerDataGridView.ItemsSource = null;
            var queryInfo = queryListView.SelectedItem;
            if (queryInfo == null || !(queryInfo is QueryInfo))
            {
                return;
            }
            List<TriggerInfoModel> triggers = new List<TriggerInfoModel>();
            Guid selectedQueryId = (queryInfo as QueryInfo).Id;
            // The active query takes its triggers from the constructor argument; an empty or null
            // collection gives an empty list.
            if (selectedQueryId == _currentQueryId)
            {
                if (_currentQueryTriggers != null)
                {
                    foreach (TriggerInfoModel triggerModel in _currentQueryTriggers)
                    {
                        triggers.Add(triggerModel.Clone());
                    }
                }
            }
            else
            {
                var selectedQuery = Global.LayoutViewModel.FindQueryById(selectedQueryId);
                // A missing query, a missing Trigger, or a null or empty Triggers list leaves the
                // grid empty.
                if (selectedQuery == null || selectedQuery.Query.Trigger == null || selectedQuery.Query.Trigger.Triggers == null || selectedQuery.Query.Trigger.Triggers.Count == 0)
                {
                    return;
                }
                foreach (TriggerInfoModel TriggerModel in selectedQuery.Query.Trigger.Triggers)
                {
                    triggers.Add(TriggerModel.Clone());
                }
            }
            triggerDataGridView.ItemsSource = triggers;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = triggerDataGridView.SelectedItem;
            // The "is" check also rejects a null selection or a row that is not a trigger.
            if(selectedItem == null || !(selectedItem is TriggerInfoModel))
            {
                MessageBox.Show("Please select the trigger you want to copy");
                return;
            }
            SelectedTrigger = selectedItem as TriggerInfoModel;
            this.Close();
        }

        private class QueryInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }

            public QueryInfo(Guid id, string name)
            {
                Id = id;
                Name = name;
            }

            /// <summary>
            /// Gives the query name as the item's default display text.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
