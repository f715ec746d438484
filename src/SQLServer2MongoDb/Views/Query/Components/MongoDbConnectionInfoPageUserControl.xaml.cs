/*
 * Code-behind for the MongoDB connection page: pressing Enter in the filter box asks the model to
 * find a node and selects it in the tree view that matches the server type. When the filter box
 * becomes visible, its inner text box gets focus with all text selected, and the mouse wheel
 * scrolls the outer view directly.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query.Components
{
    public partial class MongoDbConnectionInfoPageUserControl : UserControl
    {
        public MongoDbConnectionInfoPageUserControl()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                var textbox = sender as TextBox;
                var dataContext = DataContext as MongoDBConnectionModelUI;
                // The filter is hidden before the search, as on the insert-and-update page.
                dataContext.IsVisibleFilter = false;
                // A null result means nothing matched, and the tree selection is left unchanged.
                CustomTreeViewNode foundTreeNode = dataContext.SearchCollection(textbox.Text);
                if (foundTreeNode == null)
                {
                    return;
                }
                TreeViewItem myTVI;

                // ServerType is stored as an int and compared with the enum values: MongoDB uses
                // the collection tree, MySQL its table tree, and any other value the general table
                // tree.
                if (dataContext.ServerType == (int)ServerTypeEnum.MongoDB)
                {
                    // ContainerFromItem looks only at items of this tree level that already have
                    // containers; if it returns null, nothing is selected.
                    myTVI = (TreeViewItem)this.collectionTreeView.ItemContainerGenerator.ContainerFromItem(foundTreeNode);
                }
                else if (dataContext.ServerType == (int)ServerTypeEnum.MySQL)
                {
                    myTVI = (TreeViewItem)this.mySQLTableTreeView.ItemContainerGenerator.ContainerFromItem(foundTreeNode);
                }
                else
                {
                    myTVI = (TreeViewItem)this.tableTreeView.ItemContainerGenerator.ContainerFromItem(foundTreeNode);
                }
                if (myTVI != null)
                {
                    myTVI.IsSelected = true;
                    // BringIntoView scrolls the enclosing view so the selected node can be seen.
                    myTVI.BringIntoView();
                }
            }
        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            // Focus is set at Render priority so the template part "textSource" exists; SelectAll
            // lets a new search overwrite the old one.
            if (textbox.Visibility == Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(delegate {
                    TextBox tb = (TextBox)textbox.Template.FindName("textSource", textbox);
                    Keyboard.Focus(tb);
                    tb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        #region scrollviewer event
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer view = (ScrollViewer)sender;
            // Subtracting Delta moves the view up when the wheel turns away from the user; for
            // example 120 at offset 300 gives 180.
            view.ScrollToVerticalOffset(view.VerticalOffset - e.Delta);
            e.Handled = true;
        }
        #endregion
    }
}
