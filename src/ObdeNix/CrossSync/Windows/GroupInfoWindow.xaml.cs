/*
 * Edits a group's name and integer index, prefilled from a given group or with index 0. On a valid
 * save it replaces Group with a new object holding the entered values, then closes.
 */
namespace ObdeNix.CrossSync.Windows
{
    using System.Windows;
    using System.Windows.Input;

    public partial class GroupInfoWindow : Window
    {
        public ObdeNix.CrossSync.Models.GroupInfo Group { get; private set; }
        public GroupInfoWindow(ObdeNix.CrossSync.Models.GroupInfo _group)
        {
            this.Group = _group;

            this.InitializeComponent();

            if (this.Group != null)
            {
                this.nameTextBox.Text = this.Group.Name;
                this.indexTextBox.Text = this.Group.Index.ToString();
            }
            else
            {
                this.indexTextBox.Text = "0";
            }

            // Each activation puts focus back on the name box and selects its text.
            Activated += this.GroupInfoWindow_Activated;
        }

        private void GroupInfoWindow_Activated(object sender, System.EventArgs e)
        {
            this.nameTextBox.Focus();
            this.nameTextBox.SelectAll();
        }

        /// <summary>
        /// A blank name or index returns silently and keeps the window open, while a non-integer or
        /// out-of-range index such as '99999999999' shows a message. The caller's original group is
        /// never changed, because Group is replaced by a new instance.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var name = this.nameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var indexText = this.indexTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(indexText))
            {
                return;
            }
            else
            {
                if (int.TryParse(indexText, out int index))
                {
                    Group = new ObdeNix.CrossSync.Models.GroupInfo();
                    Group.Name = name;
                    Group.Index = index;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("index must be an integer");
                }
            }
        }

        private void indexTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit, so '-' cannot be typed. Pasted
            // text does not pass through this event, so Button_Click still validates with
            // TryParse.
            e.Handled = System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"[^0-9]+");
        }

        private void indexTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            this.indexTextBox.SelectAll();
        }
    }
}
