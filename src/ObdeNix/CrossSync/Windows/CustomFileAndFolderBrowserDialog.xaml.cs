/*
 * Lets the user pick a local file or folder from a tree that is filled on demand. When the window
 * loads, the view model adds fixed, removable and RAM drives as root nodes. Every drive and folder
 * node starts with one disabled "Loading" placeholder. Expanding a node calls
 * ViewModel.Load(node), which reads the directory only while that placeholder is still there, then
 * replaces it with real child nodes. Tree selection is copied into ViewModel.SelectedItem, and
 * ShowCustomDialog reads it once the window closes. A nested class also parses one line of a
 * Unix-style FTP directory listing.
 */
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Windows
{
    public partial class CustomFileAndFolderBrowserDialog : Window
    {
        /// <summary>
        /// Also set as DataContext, so the XAML bindings and this code-behind work on the same
        /// state.
        /// </summary>
        ViewModel _viewModel;
        public CustomFileAndFolderBrowserDialog(string defaultFolder)
        {
            InitializeComponent();
            _viewModel = new ViewModel(defaultFolder);
            DataContext = _viewModel;
        }

        /// <summary>
        /// Blocks until the window closes, then returns the full path in Item1 (null when nothing
        /// is selected) and, in Item2, true only for a file node. Choosing folder "Docs" under
        /// drive "C:\" gives ("C:\Docs", false).
        /// </summary>
        public Tuple<string, bool> ShowCustomDialog()
        {
            this.ShowDialog();

            var result = _viewModel.SelectedItem != null ? _viewModel.SelectedItem.FullPath : null;
            var isFile = _viewModel.SelectedItem != null ? _viewModel.SelectedItem.IsFile : false;

            return new Tuple<string, bool>(result, isFile);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.Load();
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                // A value that is not a BrowserTreeViewItem becomes null through the "as" cast.
                _viewModel.SelectedItem = e.NewValue as BrowserTreeViewItem;
            }
            else
            {
                _viewModel.SelectedItem = null;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection makes ShowCustomDialog return (null, false).
            _viewModel.SelectedItem = null;
            Close();
        }

        /// <summary>
        /// Expanded bubbles up from the TreeViewItem that opened; that item's DataContext is the
        /// bound node, and the node is handed to the view model so its children load.
        /// </summary>
        private void TreeView_Expanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == null)
            {
                return;
            }

            var treeViewItem = e.OriginalSource as TreeViewItem;
            if (treeViewItem == null)
            {
                return;
            }

            var treeItem = treeViewItem.DataContext as BrowserTreeViewItem;
            if (treeItem == null)
            {
                return;
            }
            
            _viewModel.Load(treeItem);
        }

        /// <summary>
        /// One tree node. Drive and folder nodes keep their children in Members, while file nodes
        /// set Members to null.
        /// </summary>
        private class BrowserTreeViewItem : BaseModel
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsFile { get; set; }

            /// <summary>
            /// False only on "Loading" placeholders; Find skips these nodes and the load check
            /// looks for them. The change is announced so bound controls update.
            /// </summary>
            public bool IsEnable
            {
                get { return _isEnable; }
                set
                {
                    _isEnable = value;
                    OnPropertyChanged();
                }
            }
            public string Icon { get; set; } = $"pack://application:,,,/Resources/folder_icon.png";

            public ObservableCollection<BrowserTreeViewItem> Members { get; set; } = new ObservableCollection<BrowserTreeViewItem>();

            private bool _isEnable = true;
            public BrowserTreeViewItem()
            {

            }

            /// <summary>
            /// A folder node gets the placeholder so the tree shows an expander before the folder
            /// is read.
            /// </summary>
            public BrowserTreeViewItem(string name, string fullPath, bool isFile = false)
            {
                Name = name;
                FullPath = fullPath;
                IsFile = isFile;
                if (!isFile)
                {
                    Members.Add(new BrowserTreeViewItem() {
                        Name = "Loading",
                        IsEnable = false,
                        Icon = $"pack://application:,,,/Resources/loading.gif"
                    });
                }
                else
                {
                    Members = null;
                    Icon = $"pack://application:,,,/Resources/file_icon.png";
                }
            }

            /// <summary>
            /// Decodes the drive string built in LoadFileAndFolder(). For "C:\~~--~-Data", index1
            /// is 3 and volume is "Data", giving Name "Data (C:)" and FullPath "C:\". A label of
            /// "-" or "" gives Name "C:". Substring(0, index1 - 1) drops the character just before
            /// the marker, which is the separator at the end of the drive name.
            /// </summary>
            public BrowserTreeViewItem(string name)
            {
                if (name.Contains("~~--~-"))
                {
                    var index1 = name.IndexOf("~~--~-");
                    var volume = name.Substring(index1 + "~~--~-".Length);
                    if (volume == "-" || volume.Length == 0)
                    {
                        Name = name.Substring(0, index1 - 1);
                    }
                    else
                    {
                        Name = volume + " (" + name.Substring(0, index1 - 1) + ")";
                    }
                    FullPath = name.Substring(0, index1);
                }
                else
                {
                    // Without the marker, the whole string is both the display name and the path.
                    Name = name;
                    FullPath = name;
                }
                Icon = $"pack://application:,,,/Resources/ssd_icon.png";
                Members.Add(new BrowserTreeViewItem()
                {
                    Name = "Loading",
                    IsEnable = false,
                    Icon = $"pack://application:,,,/Resources/loading.gif"
                });
            }

            public void AddFolder(string name)
            {
                // Child paths are built from this node's FullPath; for example, "C:\" and "Docs"
                // give "C:\Docs".
                Members.Add(new BrowserTreeViewItem(name, Path.Combine(FullPath, name), false));
            }

            public void AddFile(string name)
            {
                Members.Add(new BrowserTreeViewItem(name, Path.Combine(FullPath, name), true));
            }
        }

        /// <summary>
        /// Splits one listing line on spaces. Token 0 holds the permission string, 1 the link
        /// count, 4 the size, 5 to 7 the date, and 8 the name; tokens 2 and 3 are not read.
        /// </summary>
        private class ListDirectoryDetailsOutput
        {
            public bool IsDirectory { get; set; }
            public bool IsFile
            {
                get
                {
                    return !IsDirectory;
                }
            }
            /// <summary>
            /// Whether the owner has read permissions to this file/directory
            /// </summary>
            public bool OwnerRead { get; set; }
            /// <summary>
            /// Whether the owner has write permissions to this file/directory
            /// </summary>
            public bool OwnerWrite { get; set; }
            /// <summary>
            /// Whether the owner has execute permissions to this file/directory
            /// </summary>
            public bool OwnerExecute { get; set; }
            /// <summary>
            /// READ permissions for members of the group associated with this file/directory
            /// </summary>
            public bool GroupRead { get; set; }
            /// <summary>
            /// WRITE permissions for members of the group associated with this file/directory
            /// </summary>
            public bool GroupWrite { get; set; }
            /// <summary>
            /// EXECUTE permissions for members of the group associated with this file/directory
            /// </summary>
            public bool GroupExecute { get; set; }
            /// <summary>
            /// READ permissions for all other users on this file/directory
            /// </summary>
            public bool OtherRead { get; set; }
            /// <summary>
            /// WRITE permissions for all other users on this file/directory
            /// </summary>
            public bool OtherWrite { get; set; }
            /// <summary>
            /// EXECUTE permissions for all other users on this file/directory
            /// </summary>
            public bool OtherExecute { get; set; }
            public int NumberOfLinks { get; set; }
            public int Size { get; set; }
            public DateTime ModifiedDate { get; set; }
            public string Name { get; set; }
            public bool ParsingError { get; set; }
            public Exception ParsingException { get; set; }

            /// <summary>
            /// Any exception while parsing, such as too few tokens, a bad number or a bad date, is
            /// caught. It sets ParsingError and stores the exception, and fields assigned before
            /// the failure keep their values.
            /// </summary>
            public ListDirectoryDetailsOutput(string ftpResponseLine)
            {
                try
                {
                    string[] tokens = ftpResponseLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    var permissions = tokens[0];
                    // Any first character other than '-', such as 'd', counts as a directory.
                    IsDirectory = !permissions.ElementAt(0).Equals('-');
                    OwnerRead = !permissions.ElementAt(1).Equals('-');
                    OwnerWrite = !permissions.ElementAt(2).Equals('-');
                    OwnerExecute = !permissions.ElementAt(3).Equals('-');
                    GroupRead = !permissions.ElementAt(4).Equals('-');
                    GroupWrite = !permissions.ElementAt(5).Equals('-');
                    GroupExecute = !permissions.ElementAt(6).Equals('-');
                    OtherRead = !permissions.ElementAt(7).Equals('-');
                    OtherWrite = !permissions.ElementAt(8).Equals('-');
                    OtherExecute = !permissions.ElementAt(9).Equals('-');
                    NumberOfLinks = Int32.Parse(tokens[1]);
                    Size = Int32.Parse(tokens[4]);
                    {
                        var month = tokens[5]; /*MMM*/
                        var day = tokens[6]; /*dd*/
                        var timeOrYear = tokens[7]; /*hh:mm|yyyy*/
                        // Month, day and time are joined and the current year is added, for
                        // example "Mar 05 14:30 " plus the year, and the result is parsed as "MMM
                        // dd HH:mm yyyy" in the invariant culture.
                        string dateString = $"{month} {day} {timeOrYear}";
                        timeOrYear = $" {DateTime.Now.Year.ToString()}";
                        dateString = dateString + timeOrYear;
                        ModifiedDate = DateTime.ParseExact(dateString, "MMM dd HH:mm yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                    }
                    Name = tokens[8];
                    ParsingError = false;
                }catch(Exception e)
                {
                    this.ParsingException = e;
                    ParsingError = true;
                }
            }
        }

        private class ViewModel : BaseViewModel
        {
            public ObservableCollection<BrowserTreeViewItem> TreeViewItems { get; set; } = new ObservableCollection<BrowserTreeViewItem>();

            private string _defaultFolder;

            private BrowserTreeViewItem _selectedItem;

            /// <summary>
            /// Derived from the selection alone; the SelectedItem setter raises the change notice
            /// for it.
            /// </summary>
            public bool EnableCreateNewFolderButton {
                get { return _selectedItem != null; }
                set { OnPropertyChanged(); }
            }
            public BrowserTreeViewItem SelectedItem {
                get { return _selectedItem; }
                set
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(EnableCreateNewFolderButton));
                }
            }

            public ViewModel(string defaultFolder)
            {
                _defaultFolder = defaultFolder;
            }
            public void Load() 
            {
                LoadFileAndFolder();
            }

            /// <summary>
            /// Declared async void so the Expanded handler can call it without awaiting; errors are
            /// handled inside LoadFileAndFolder.
            /// </summary>
            public async void Load(BrowserTreeViewItem selectedItem) 
            {
                await LoadFileAndFolder(selectedItem);
            }

            /// <summary>
            /// Each drive is encoded as its name, the marker "~~--~-" and its label, with "-" in
            /// place of a null label. An exception before SetRoots leaves the tree without roots
            /// and shows the message.
            /// </summary>
            private void LoadFileAndFolder()
            {
                try
                {
                    List<string> directories = new List<string>();
                    var drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Ram)
                        {
                            string volumeLabel = drive.VolumeLabel != null ? drive.VolumeLabel : "-";
                            directories.Add(drive.Name + "~~--~-" + volumeLabel);
                        }
                    }
                    SetRoots(directories);
                }catch(Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }

            private async Task LoadFileAndFolder(BrowserTreeViewItem selectedItem)
            {
                try
                {
                    // A disabled member means the placeholder is still present, so the folder has
                    // not been read yet. Once SetSubDir replaces it, expanding the node again does
                    // not read the disk again.
                    if (selectedItem.Members.FirstOrDefault(x=>!x.IsEnable) != null)
                    {
                        string[] directories = Directory.GetDirectories(selectedItem.FullPath);
                        string[] files = Directory.GetFiles(selectedItem.FullPath);
                        SetSubDir(directories, files, selectedItem.FullPath);
                    }
                }catch(Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }

            /// <summary>
            /// With isDrive false the icon switches to a folder; the shown caller passes only drive
            /// strings with the default.
            /// </summary>
            private  void SetRoots(List<string> items, bool isDrive = true)
            {
                foreach (var item in items)
                {
                    var treeViewItem = new BrowserTreeViewItem(item);
                    if (!isDrive)
                    {
                        treeViewItem.Icon = $"pack://application:,,,/Resources/folder_icon.png";
                    }
                    TreeViewItems.Add(treeViewItem);
                }
            }

            /// <summary>
            /// The node is found again by path in the tree. If nothing matches, no change is made;
            /// otherwise the placeholder is removed, and folders are added before files.
            /// </summary>
            private void SetSubDir(string[] folders, string[] files, string rootPath)
            {
                var root = Find(rootPath);
                if (root == null)
                {
                    return;
                }
                root.Members.Clear();
                foreach (string path in folders)
                {
                    string name = System.IO.Path.GetFileName(path);
                    // These two system folder names are left out of the tree.
                    if (name == "$RECYCLE.BIN" || name == "System Volume Information")
                    {
                        continue;
                    }
                    root.AddFolder(name);
                }
                foreach (string path in files)
                {
                    string name = System.IO.Path.GetFileName(path);
                    root.AddFile(name);
                }
            }

            private BrowserTreeViewItem Find(string fullPath)
            {
                return Find(TreeViewItems, fullPath);
            }

            /// <summary>
            /// A depth-first search that returns the first enabled node whose FullPath matches
            /// exactly. Disabled placeholders are skipped, and the null Members of a file node ends
            /// that branch.
            /// </summary>
            private BrowserTreeViewItem Find(ObservableCollection<BrowserTreeViewItem> items, string fullPath)
            {
                if (items == null)
                {
                    return null;
                }
                foreach (var item in items)
                {
                    if (!item.IsEnable)
                    {
                        continue;
                    }
                    if (item.FullPath == fullPath)
                    {
                        return item;
                    }
                    var find = Find(item.Members, fullPath);
                    if (find != null)
                    {
                        return find;
                    }
                }
                return null;
            }
        }
    }
}
