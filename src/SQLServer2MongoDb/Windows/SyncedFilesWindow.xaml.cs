using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SyncedFilesWindow.xaml
    /// </summary>
    public partial class SyncedFilesWindow : Window
    {
        public SyncedFilesViewModel ViewModel { get; private set; }

        /// <summary>
        /// Lists the files a folder query has already synced, with the time of each ("NONE" when
        /// none was kept). A file deleted here is synced again on the next run; the caller saves
        /// the list and the two options when the window closes.
        /// </summary>
        public SyncedFilesWindow(List<string> files, Dictionary<string, string> times, Guid queryId)
        {
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }

            var detail = AppSetting.Instance.GetQueryDetailSetting(queryId);
            ViewModel = new SyncedFilesViewModel
            {
                SaveFileSynced = detail != null && detail.SaveFilesSynced,
                SaveFileSyncedToMemory = detail != null && detail.SaveFileSyncedToMemory
            };
            if (files != null)
            {
                foreach (var file in files)
                {
                    string time = null;
                    times?.TryGetValue(file, out time);
                    ViewModel.SyncedFiles.Add(new SyncedFileItem { FilePath = file, Time = time ?? "NONE" });
                }
            }
            this.DataContext = ViewModel;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.Tag as SyncedFileItem;
            if (item != null)
            {
                ViewModel.SyncedFiles.Remove(item);
            }
        }
    }

    public class SyncedFilesViewModel
    {
        public bool SaveFileSynced { get; set; }
        public bool SaveFileSyncedToMemory { get; set; }
        public ObservableCollection<SyncedFileItem> SyncedFiles { get; } = new ObservableCollection<SyncedFileItem>();
    }

    public class SyncedFileItem
    {
        public string FilePath { get; set; }
        public string Time { get; set; }
    }
}
