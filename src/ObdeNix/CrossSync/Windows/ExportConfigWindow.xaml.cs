/*
 * Shows a checklist of query configurations and either writes the ticked ones to a JSON file or
 * loads ticked ones from such a file into the application. The mode depends only on whether a file
 * path was passed to the constructor. Without one, the list holds every open query tab, unticked;
 * with one, it holds the queries read from the file, all pre-ticked, and the window is relabelled
 * for import. The single confirm handler branches on the same path, and the window closes only
 * after a completed export or import.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;


namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ExportConfigWindow.xaml
    /// </summary>
    public partial class ExportConfigWindow : Window
    {
        /// <summary>
        /// Null selects export mode; every branching method tests this.
        /// </summary>
        string _importFile = null;
        /// <summary>
        /// Kept from the import file so the confirm handler can fetch full query objects by Id,
        /// since the list rows hold only Id, Name and Uri.
        /// </summary>
        List<QueryViewModel> _importQueries = new List<QueryViewModel>();
        public ExportConfigWindow()
        {
            InitializeComponent();
            InitializeAll();
        }

        public ExportConfigWindow(string importFile)
        {
            // Assigned before InitializeAll, which reads it to choose the import list.
            _importFile = importFile;
            InitializeComponent();
            InitializeAll();
            Title = "Import Config";
            descTxt.Text = "Select report must be import";
            okButton.Content = "Import";
        }

        private void InitializeAll()
        {
            if (_importFile == null)
            {
                InitializeExportQueryListView();
            }
            else 
            {
                InitializeImportQueryListView();
            }
        }

        private void InitializeExportQueryListView()
        {
            var queryTabs = Global.LayoutViewModel.QueryTabs;
            var queries = new ObservableCollection<QueryInfo>();
            foreach (var query in queryTabs)
            {
                queries.Add(new QueryInfo(query.Query.Id, query.Query.Name, query.Query.Uri));
            }

            queryListView.ItemsSource = queries;
        }

        private void InitializeImportQueryListView()
        {
            try
            {
                // A read or parse failure is only reported, and the list is left without items.
                var text = File.ReadAllText(_importFile);
                _importQueries = JsonConvert.DeserializeObject<List<QueryViewModel>>(text);
                var queries = new ObservableCollection<QueryInfo>();
                foreach (var query in _importQueries)
                {
                    queries.Add(new QueryInfo(query.Query.Id, query.Query.Name, query.Query.Uri, true));
                }

                queryListView.ItemsSource = queries;
            }
            catch (Exception ex) 
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        private void QueryListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
           
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
            if (_importFile == null)
            {
                var savequeries = new List<QueryViewModel>();
                foreach (var item in queryListView.ItemsSource as ObservableCollection<QueryInfo>)
                {
                    if (item.IsChecked)
                    {
                        var query = Global.LayoutViewModel.QueryTabs.FirstOrDefault(x => x.Query.Id == item.Id);
                        // A ticked query that is no longer among the tabs ends the handler at
                        // once, and nothing is saved.
                        if (query == null)
                            return;

                        var cloneQuery = query.DeepClone();
                        // The server name and connection string are copied into their Bk fields on
                        // the value DeepClone returns, before it is serialized.
                        cloneQuery.SQLConnectionInfo.BkServerName = cloneQuery.SQLConnectionInfo.ServerName;
                        cloneQuery.MongoDBConnectionInfo.BkConnectionString = cloneQuery.MongoDBConnectionInfo.ConnectionString;
                        savequeries.Add(cloneQuery);
                    }
                }

                // Nothing is written when no query is ticked, and cancelling the dialog leaves the
                // window open.
                if (savequeries.Count > 0)
                {
                    System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
                    dlg.Title = "Saved file";
                    dlg.Filter = "Json File (*.json)|*.json";
                    dlg.FileName = "report_config.json";
                    dlg.DefaultExt = ".json";

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        System.IO.File.WriteAllText(dlg.FileName, JsonConvert.SerializeObject(savequeries));
                        System.Windows.Forms.MessageBox.Show("Export successful: " + dlg.FileName);
                        // Explorer's /select switch opens the folder with the saved file
                        // highlighted.
                        var cmdArgs = "/select,\"" + dlg.FileName + "\"";
                        System.Diagnostics.Process.Start("explorer.exe", cmdArgs);
                        Close();
                    }
                }
            }
            else
            {
                //Import Config
                try
                {
                    foreach (var item in queryListView.ItemsSource as ObservableCollection<QueryInfo>)
                    {
                        if (item.IsChecked)
                        {
                            var query = _importQueries.Find(x => x.Query.Id == item.Id);                           

                            // An Id not among the current tabs is added as a new query. A matching
                            // Id saves over the existing setting and raises the update event
                            // instead.
                            var alreadyExist = Global.LayoutViewModel.QueryTabs.FirstOrDefault(x => x.Query.Id == query.Query.Id) != null;

                            if (alreadyExist == false)
                            {
                                AppSetting.Instance.AddNewQuery(query);
                                QueryViewModel.OnQueryAdded(query);

                            }
                            else
                            {
                                AppSetting.Instance.SaveSetting(query);
                                QueryViewModel.OnQueryUpdated(query);
                            }
                        }
                    }
                    // Any exception stops the loop where it is, keeps the window open and shows
                    // the message; queries already processed stay applied.
                    Close();
                }
                catch (Exception ex) 
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
        }
    }

    /// <summary>
    /// Checklist row; IsChecked raises change notification so the bound checkbox and the confirm
    /// handler see the same state.
    /// </summary>
    private class QueryInfo : BaseModel
    {
        private bool _isChecked;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
               OnPropertyChanged("IsChecked");
            }
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }

        public QueryInfo(Guid id, string name, string uri, bool ichecked = false)
        {
            Id = id;
            Name = name;
            Uri = uri;
            IsChecked = ichecked;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
}
