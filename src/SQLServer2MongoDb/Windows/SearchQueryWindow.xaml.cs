using SQLServer2MongoDb.Base;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SearchQueryWindow.xaml
    /// </summary>
    public partial class SearchQueryWindow : Window
    {
        private Action<string> _onSearch;

        /// <summary>
        /// True from ShowCustom until the window is closed.
        /// </summary>
        public bool IsShowing { get; set; }

        /// <summary>
        /// Every change of the text is searched at once. Closing the window searches an empty key,
        /// so all tabs show again.
        /// </summary>
        public SearchQueryWindow(Action<string> onSearch)
        {
            _onSearch = onSearch;
            InitializeComponent();
            this.Closed += (s, e) =>
            {
                IsShowing = false;
                _onSearch?.Invoke("");
            };
        }

        public void ShowCustom()
        {
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            IsShowing = true;
            this.Show();
            FocusTextBox();
        }

        public void FocusTextBox()
        {
            this.searchTextBox.Focus();
            this.searchTextBox.SelectAll();
        }

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _onSearch?.Invoke(this.searchTextBox.Text);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
    }
}
