/*
 * Finds where the functions of a global-function model are referenced across all open query tabs.
 * It lists each hit as a name and location for display. The search looks for the substring
 * "GlobalFunction." plus the function name in mapping converter functions and in per-field
 * check-insert and check-update functions. It also checks the query-level check-update function,
 * the API response format function when that converter is enabled, and C# script triggers. The
 * window's view model builds the whole list once in its constructor, and the list is shown through
 * the DataContext.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using ObdeNix.CrossSync.Models;

namespace ObdeNix.CrossSync.Windows
{
    public partial class ViewQueryUsingGlobalFunction : Window
    {
        public ViewQueryUsingGlobalFunction(Window ower, GlobalFunctionModel globalFunctionModel)
        {
            // The owner is assigned before the XAML is loaded; the name ower is the owner window
            // passed by the caller.
            Owner = ower;
            InitializeComponent();
            // All searching happens in this view model's constructor, so the list reflects the
            // tabs as they are when the window opens.
            this.DataContext = new WindowViewModel(globalFunctionModel);
        }

        class WindowViewModel : BaseViewModel
        {
            /// <summary>
            /// Rows are appended in search order: per function, then per query tab, then by place
            /// within the query.
            /// </summary>
            private ObservableCollection<WindowModel> _globalFunctionList = new ObservableCollection<WindowModel>();
            public ObservableCollection<WindowModel> GlobalFunctionList
            {
                get
                {
                    return _globalFunctionList;
                }
                set
                {
                    _globalFunctionList = value; 
                    OnPropertyChanged(nameof(GlobalFunctionList));
                }
            }

            
            public WindowViewModel(GlobalFunctionModel globalFunctionModel)
            {
                // Each match adds its own row, so a function used in three places gives three rows
                // and an unused function gives none.
                foreach (var item in globalFunctionModel.Functions)
                {
                    var funcName = item;
                    foreach (var queryModel in Global.LayoutViewModel.QueryTabs)
                    {
                        foreach (var column in queryModel.MappingInfo.MappingColumnInfos)
                        {
                            // The match is a plain substring test, so a function whose name is a
                            // prefix of another, such as Foo and FooBar, also matches where only
                            // FooBar is called.
                            if (column.HasContentConverter && column.ConverterFunction.Content.Contains("GlobalFunction." + funcName))
                            {
                                // A location reads, for example, Query "Orders", Mapping Field
                                // "Total".
                                GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Mapping Field \"" + column.SelectedFieldItemText + "\"" });
                            }
                        }
                        foreach (var column in queryModel.InsertAndUpdateInfo.FieldList)
                        {
                            if (column.HasContentCheckInsert && column.CheckInsertFunction.Content.Contains("GlobalFunction." + funcName))
                            {
                                GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Check Insert Field \"" + column.SelectedFieldItemText + "\"" });
                            }
                            if (column.HasContentCheckUpdate && column.CheckUpdateFunction.Content.Contains("GlobalFunction." + funcName))
                            {
                                GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Check Update Field \"" + column.SelectedFieldItemText + "\"" });
                            }
                        }
                        if (queryModel.InsertAndUpdateInfo.HasContentCheckUpdate && queryModel.InsertAndUpdateInfo.CheckUpdateFunction.Content.Contains("GlobalFunction." + funcName))
                        {
                            GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Check Update" });
                        }
                        // This source is searched only when the format-API-response converter is
                        // enabled and its function text is non-empty.
                        if (queryModel.SQLConnectionInfo.HasFormatAPIResponseConverter && !string.IsNullOrEmpty(queryModel.SQLConnectionInfo.FormatApiResponseDataFunction) && queryModel.SQLConnectionInfo.FormatApiResponseDataFunction.Contains("GlobalFunction." + funcName))
                        {
                            GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Format API Response Data" });
                        }
                        // Trigger lists may be null or empty and are then skipped; only triggers
                        // of the C# script type have their script text searched.
                        if (queryModel.Query.Trigger != null && queryModel.Query.Trigger.Triggers != null && queryModel.Query.Trigger.Triggers.Count > 0)
                        {
                            foreach (var trigger in queryModel.Query.Trigger.Triggers)
                            {
                                if (trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("GlobalFunction." + funcName))
                                {
                                    GlobalFunctionList.Add(new WindowModel() { Name = funcName, Location = "Query \"" + queryModel.Query.Name + "\", Trigger \"" + trigger.TriggerName + "\"" });
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A display row that pairs a function name with a readable description of where it is
        /// referenced.
        /// </summary>
        class WindowModel
        { 
            public string Name { get; set; }
            
            public string Location { get; set; }

            public WindowModel()
            {
                
            }
        }
    }
}
