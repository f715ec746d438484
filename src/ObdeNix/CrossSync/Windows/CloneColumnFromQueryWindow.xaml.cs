/*
 * Lets the user pick another open query tab and choose which of its checked column mappings to
 * copy into the query given to the constructor. The constructor lists the eligible tabs. Selecting
 * one fills a bound column grid from that query's mapping, and ticking columns enables the save
 * button. Either confirm button collects the chosen mappings into MappingColumnInfos, records in
 * IsOverride whether old columns should be replaced, then closes. The caller reads both properties
 * after the window closes; MappingColumnInfos stays null if no confirm path completed.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for CloneColumnFromQueryWindow.xaml
    /// </summary>
    public partial class CloneColumnFromQueryWindow : Window
    {
        /// <summary>
        /// The query the columns will be copied into; only its Id is used here, to keep it out of
        /// the source list.
        /// </summary>
        private QueryViewModel _query;
        /// <summary>
        /// Binding source for the column grid, the select-all box and the save button's enabled
        /// state.
        /// </summary>
        private MyDataContext _dataContext;
        public List<MappingColumnInfo> MappingColumnInfos { get; private set; }
        /// <summary>
        /// True when the user confirmed through the delete prompt in Button_Click, false when
        /// Button_Click_1 confirmed.
        /// </summary>
        public bool IsOverride { get; private set; }
        public CloneColumnFromQueryWindow(QueryViewModel query)
        {
            InitializeComponent();
            _dataContext = new MyDataContext();
            DataContext = _dataContext;
            _query = query;
            InitializeQueryListView();
        }

        private void InitializeQueryListView()
        {
            // Candidates come from the displayed query tabs, skipping the target itself and tabs
            // whose server type fails AllowCloneColumn. With tabs A (the target), B (type 3) and C
            // (type 1), only B is listed.
            var queryTabs = Global.LayoutViewModel.DisplayQueryTabs;
            var queries = new List<QueryInfo>();
            foreach (var query in queryTabs)
            {
                if (query.Query.Id == _query.Query.Id)
                    continue;

                if (!AllowCloneColumn(query))
                    continue;

                queries.Add(new QueryInfo(query.Query.Id, query.Query.DisplayName));
            }

            queryListView.ItemsSource = queries;
            queryListView.SelectionChanged += QueryListView_SelectionChanged;
        }

        private void QueryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The reset runs before any early return, so clearing the selection or picking a query
            // that no longer exists leaves an empty grid and a disabled save button. ColumnList is
            // emptied before AllChecked is reset, so HandleCheckAll loops over nothing here.
            _dataContext.ColumnList.Clear();
            _dataContext.AllChecked = false;
            _dataContext.UpdateEnableSaveButton();
            var queryItem = queryListView.SelectedItem;
            if (queryItem == null)
                return;

            if (!(queryItem is QueryInfo))
                return;


            var queryId = (queryItem as QueryInfo).Id;
            // The list holds only id and name, so the live query is looked up again; it may have
            // been closed since the list was built.
            var query = Global.LayoutViewModel.FindQueryById(queryId);
            if (query == null)
                return;

            // Only mapping columns already checked in the source query are offered, each starting
            // unchecked. A source with five columns, three of them checked, yields three unticked
            // rows.
            foreach (var column in query.MappingInfo.MappingColumnInfos)
            {
                if (column.IsChecked == false)
                    continue;

                // HasConvertFunction is shown as a "v" marker rather than a bool, and
                // OnCheckChange wires every row back to the save-button update.
                _dataContext.ColumnList.Add(new ColumnInfo()
                {
                    Index = column.Index,
                    IsChecked = false,
                    ColumnName = column.SQLColumnName,
                    ColumnDataType = column.SQLColumnDataTypeName,
                    FieldName = column.SelectedFieldItemText,
                    FieldDataType = column.SelectedFieldDataTypeItemText,
                    HasConvertFunction = column.HasContentConverter ? "v" : "",
                    OnCheckChange = HandleColumnCheckChange
                });
            }
        }
        /// <summary>
        /// Accepts only server types 2, 3, 4 and 5; any other value hides the query from the list.
        /// </summary>
        private bool AllowCloneColumn(QueryViewModel query)
        {
            return query.SQLConnectionInfo.ServerType == 3 
                || query.SQLConnectionInfo.ServerType == 2 
                || query.SQLConnectionInfo.ServerType == 4
                || query.SQLConnectionInfo.ServerType == 5
                ;
        }

        /// <summary>
        /// Shared by both confirm buttons after IsOverride is set. It returns without closing when
        /// nothing is selected or the source query is gone, leaving MappingColumnInfos as it was.
        /// </summary>
        private void OnOk()
        {
            var queryItem = queryListView.SelectedItem;
            if (queryItem == null)
                return;

            if (!(queryItem is QueryInfo))
                return;

            var queryId = (queryItem as QueryInfo).Id;
            var query = Global.LayoutViewModel.FindQueryById(queryId);
            if (query == null)
                return;

            // A fresh list is made on each call, so a second confirmation replaces rather than
            // extends the previous result.
            MappingColumnInfos = new List<MappingColumnInfo>();
            foreach (var column in _dataContext.ColumnList)
            {
                if (column.IsChecked == false)
                    continue;

                // Rows are matched back by field text against all of the source's mapping columns,
                // not only checked ones, and the first hit is taken. Two rows with the same field
                // text would both add that first column, and a row with no match is dropped.
                var matchingColumn = query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == column.FieldName);                
                if (matchingColumn != null)
                {
                    MappingColumnInfos.Add(matchingColumn);
                }
            }
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only this path asks for confirmation; answering No leaves IsOverride unchanged and
            // the window open.
            var result = MessageBox.Show("All old columns will be deleted, are you sure?", "Information",
                   MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes) 
            {
                IsOverride = true;
                OnOk();
            }
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            IsOverride = false;
            OnOk();
        }

        /// <summary>
        /// Fires on every row toggle, including toggles driven by the select-all box, so the button
        /// state tracks each change.
        /// </summary>
        private void HandleColumnCheckChange( ColumnInfo columnInfo)
        {
            _dataContext.UpdateEnableSaveButton();
        }

        /// <summary>
        /// List item for the source picker; ToString returns Name so the list shows the display
        /// name passed in.
        /// </summary>
        private class QueryInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }

            public QueryInfo(Guid id, string name)
            {
                Id = id;
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// View model for the grid: AllChecked drives every row, and EnableSaveButton reflects
        /// whether any row is ticked.
        /// </summary>
        class MyDataContext : BaseViewModel
        {
            private bool _AllChecked;
            private bool _enableSaveButton;

            public bool AllChecked
            {
                get
                {
                    return _AllChecked;
                }
                set
                {
                    // Setting the value also pushes it to every current row, so unchecking the
                    // header box clears all rows.
                    _AllChecked = value;
                    OnPropertyChanged("AllChecked");
                    HandleCheckAll();
                }
            }


            public bool EnableSaveButton
            {
                get
                {
                    return _enableSaveButton;
                }
                set
                {
                    _enableSaveButton = value;
                    OnPropertyChanged("EnableSaveButton");
                }
            }

            private ObservableCollection<ColumnInfo> _columnList = new ObservableCollection<ColumnInfo>();

            public ObservableCollection<ColumnInfo> ColumnList
            {
                get
                {
                    return _columnList;
                }

                set
                {
                    _columnList = value;
                    OnPropertyChanged("ColumnList");
                }
            }

            private void HandleCheckAll()
            {
                foreach (var column in ColumnList)
                {
                    column.IsChecked = _AllChecked;
                }
            }

            /// <summary>
            /// The button is enabled when at least one row is ticked, and the scan stops at the
            /// first one. Rows (false, true, false) enable the button; an empty list disables it.
            /// </summary>
            public void UpdateEnableSaveButton()
            {
                var allchecked = false;
                foreach (var column in _columnList) 
                {
                    if (column.IsChecked == true)
                    {
                        allchecked = true;
                        break;
                    }
                }

                EnableSaveButton = allchecked;
            }
        }

        /// <summary>
        /// One grid row: a display copy of a source mapping column with its own tick state.
        /// </summary>
        class ColumnInfo : BaseModel
        {
            private int _index;
            private bool _checked;
            private string _ColumnName = string.Empty;
            private string _ColumnDataType = string.Empty;
            private string _FieldName = string.Empty;
            private string _FieldDataType = string.Empty;
            private string _HasConvertFunction = string.Empty;

            public int Index
            {
                get
                {
                    return _index;
                }
                set
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }
            public bool IsChecked
            {
                get
                {
                    return _checked;
                }
                set
                {
                    // The callback runs after the change notification and on every assignment,
                    // even when the value does not change.
                    _checked = value;
                    OnPropertyChanged("IsChecked");
                    if (OnCheckChange != null)
                        OnCheckChange(this);
                }
            }

            public string ColumnName
            {
                get
                {
                    return _ColumnName;
                }
                set
                {
                    _ColumnName = value;
                    OnPropertyChanged("ColumnName");
                }
            }

            public string ColumnDataType
            {
                get
                {
                    return _ColumnDataType;
                }
                set
                {
                    _ColumnDataType = value;
                    OnPropertyChanged("ColumnDataType");
                }
            }

            public string FieldName
            {
                get
                {
                    return _FieldName;
                }
                set
                {
                    _FieldName = value;
                    OnPropertyChanged("FieldName");
                }
            }

            public string FieldDataType
            {
                get
                {
                    return _FieldDataType;
                }
                set
                {
                    _FieldDataType = value;
                    OnPropertyChanged("FieldDataType");
                }
            }

            public string HasConvertFunction
            {
                get
                {
                    return _HasConvertFunction;
                }
                set
                {
                    _HasConvertFunction = value;
                    OnPropertyChanged("HasConvertFunction");
                }
            }

            /// <summary>
            /// Set by the window when the row is created; a row without it still updates but
            /// notifies nobody.
            /// </summary>
            public Action<ColumnInfo> OnCheckChange;
        }

    }
}
