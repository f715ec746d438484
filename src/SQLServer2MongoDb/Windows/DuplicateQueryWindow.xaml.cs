/*
 * Asks for the name of a copy of a report or sub query, suggesting the old name plus " (Copy)".
 * The caller reads NewQueryName after the window closes, and null there means the window was
 * closed without a valid OK.
 */
using SQLServer2MongoDb.Base;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DuplicateQueryWindow.xaml
    /// </summary>
    public partial class DuplicateQueryWindow : Window
    {
        /// <summary>
        /// Stays null unless OK is clicked with a name that is not blank.
        /// </summary>
        public string NewQueryName { get; private set; }

        public DuplicateQueryWindow(string queryName, bool isMainQuery)
        {
            InitializeComponent();
            // A window can only be made the owner once it has been shown, so Owner is set only
            // when the main window is already loaded.
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            this.Title = isMainQuery ? "Duplicate Report" : "Duplicate Sub Query";
            this.nameTextBox.Text = queryName + " (Copy)";
            // Focus and selection wait for Loaded, so the first keystroke replaces the whole
            // suggested name.
            this.Loaded += (s, e) =>
            {
                this.nameTextBox.Focus();
                this.nameTextBox.SelectAll();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only blank or whitespace-only text is refused; other text is kept untrimmed, e.g. "
            // Sales " stays with its spaces.
            if (string.IsNullOrWhiteSpace(this.nameTextBox.Text))
            {
                MessageBox.Show("Please enter a name");
                return;
            }
            NewQueryName = this.nameTextBox.Text;
            this.Close();
        }
    }
}
