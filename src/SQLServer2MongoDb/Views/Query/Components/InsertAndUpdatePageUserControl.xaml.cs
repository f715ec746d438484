/*
 * Code-behind for the insert-and-update page: clicking a text block copies its text, and pressing
 * Enter in a search box asks the page's model for a matching item and selects and scrolls to that
 * row in the field list grid. When the search box becomes visible, keyboard focus moves into the
 * text box inside its template so the user can type straight away.
 */
using SQLServer2MongoDb.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// InsertAndUpdatePageUserControl.xaml に対する相互作用ロジック
    /// </summary>
    public partial class InsertAndUpdatePageUserControl : UserControl
    {
        public InsertAndUpdatePageUserControl()
        {
            InitializeComponent();
        }

        #region textblock event
        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The whole text of the clicked block goes to the clipboard on any left press, not
                // only on double click as on the mapping page.
                System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
            }
            catch(Exception ex) { }
        }
        #endregion

        #region textbox event
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                var textbox = sender as TextBox;
                var dataContext = DataContext as InsertAndUpdateInfomationModelUI;
                // The filter box is hidden first, so the grid is back in view before the match is
                // selected.
                dataContext.IsVisibleFilter = false;
                // A result of -1 means no match; the index is also checked against the grid's row
                // count before it is used.
                int foundIndex = dataContext.SearchItemIndex(textbox.Text);
                if (foundIndex != -1 && foundIndex < fieldListDataGrid.Items.Count)
                {
                    fieldListDataGrid.SelectedItem = fieldListDataGrid.Items[foundIndex];
                    // Layout is updated before scrolling so the newly selected row has a container
                    // that ScrollIntoView can reach.
                    fieldListDataGrid.UpdateLayout();
                    fieldListDataGrid.ScrollIntoView(fieldListDataGrid.SelectedItem);
                }
            }
        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            if (textbox.Visibility == Visibility.Visible)
            {
                // Deferred to Render priority so the template, and its "textSource" element,
                // exists by the time focus is set; SelectAll lets new typing replace the previous
                // search.
                Dispatcher.BeginInvoke(new Action(delegate {
                    TextBox tb = (TextBox)textbox.Template.FindName("textSource", textbox);
                    Keyboard.Focus(tb);
                    tb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
        #endregion
    }
}
