/*
 * Code-behind for the column mapping page, which passes menu, keyboard, combobox and scroll events
 * on to the MappingModelUI held in DataContext. Mouse-wheel scrolling is driven by hand on the
 * outer ScrollViewer, except over combobox parts, which keep their own wheel behaviour. Pasting
 * text with several lines, tabs or commas into a column's combobox can map each piece to a column,
 * starting at that column. The bottom edge of the visible area is reported to the model, both from
 * scroll events and from the public HandleWhenScrollChange.
 */
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// MappingPageUserControl.xaml に対する相互作用ロジック
    /// </summary>
    public partial class MappingPageUserControl : UserControl
    {
        public MappingPageUserControl()
        {
            InitializeComponent();
        }

        #region scrollviewer event
        /// <summary>
        /// Returning early leaves the event unhandled, so a combobox, its items, or the named
        /// combobox text blocks and grid scroll their own list instead of the page.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.OriginalSource != null)
            {
                if (e.OriginalSource is Border)
                {
                    Border border = (Border)e.OriginalSource;
                    if (border.TemplatedParent != null && border.TemplatedParent is ComboBoxItem)
                    {
                        return;
                    }
                }
                else if (e.OriginalSource is ComboBox)
                {
                    return;
                }
                else if (e.OriginalSource is TextBlock)
                {
                    TextBlock txtBlock = (TextBlock)e.OriginalSource;
                    if (txtBlock.Name == "cbbTextBlock2" || txtBlock.Name == "cbbTextBlock1")
                    {
                        return;
                    }
                }
                else if (e.OriginalSource is Grid)
                {
                    Grid grid = (Grid)e.OriginalSource;
                    if (grid.Name == "cbbGrid")
                    {
                        return;
                    }
                }
            }
            else if (e.MouseDevice != null && e.MouseDevice.Captured != null)
            {
                var parent = e.MouseDevice.Captured;
                if (parent is ComboBox)
                {
                    return;
                }
            }

            ScrollViewer view = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user; for example Delta 120 at
            // offset 500 gives offset 380, moving the view up.
            view.ScrollToVerticalOffset(view.VerticalOffset - e.Delta);
            // Marking the event handled keeps the default wheel scrolling from running on top of
            // the manual offset change.
            e.Handled = true;
        }
        #endregion

        #region menuitem events
        private void MenuItem_CheckedClicked(object sender, MouseButtonEventArgs e)
        {
            // Here the Tag holds the column index as text, while the delete item's Tag holds the
            // column object itself.
            int index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).SetCheckedColumn(index);
        }

        private void MenuItem_DeleteClicked(object sender, MouseButtonEventArgs e)
        {
            var columnInfo = (sender as MenuItem).Tag as MappingColumnInfo;
            if (columnInfo != null)
            {
                // Only Yes removes the column; No and Cancel both leave it in place.
                var result = System.Windows.MessageBox.Show("Are you sure you want to delete column index " + columnInfo.Index.ToString(), "Notification", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    (DataContext as MappingModelUI).RemoveColumn(columnInfo);
                }
            }
        }

        private void MenuItem_CheckAllClicked(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MappingModelUI).SetCheckStatus(true);
        }

        private void MenuItem_UnCheckAllClicked(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MappingModelUI).SetCheckStatus(false);
        }

        private void MenuItem_MapEmptyFieldClicked(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MappingModelUI).MapEmptyFields();
        }

        private void MenuItem_DuplicateClicked(object sender, MouseButtonEventArgs e)
        {
            int index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).DuplicateColumn(index);
        }

        private void MenuItem_MakeCustomColumnClicked(object sender, MouseButtonEventArgs e)
        {
            int index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).MakeCustomColumn(index);
        }

        private void MenuItem_MakeJoinColumnClicked(object sender, MouseButtonEventArgs e)
        {
            int index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).MakeJoinColumn(index);
        }

        private void MenuItem_CopyColumnNameClicked(object sender, MouseButtonEventArgs e)
        {
            var menuItem = sender as MenuItem;

            int index = int.Parse(menuItem.Tag.ToString());
            // The column is found by its Index property, not by its position in
            // MappingColumnInfos.
            var columnInfo = (DataContext as MappingModelUI).MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (columnInfo != null)
            {
                System.Windows.Clipboard.SetText(columnInfo.SQLColumnName);
            }
        }
        #endregion

        #region textbox event
        private async void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                var textBox = sender as TextBox;
                var mappingModel = DataContext as MappingModelUI;
                // IsLoading stays true for the whole async search and is cleared once it
                // completes.
                mappingModel.IsLoading = true;
                await mappingModel.SearchColumnAsync(textBox.Text);
                mappingModel.IsLoading = false;
                // Focus returns to the search box so another search can be typed without clicking.
                textBox.Focus();
            }
        }
        #endregion

        #region textblock event
        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click copies, so a single click still works as a normal click on the
            // text.
            if(e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
                }
                catch(Exception ex) { }
            }
        }
        #endregion

        #region dataindex textbox event
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The Tag is bound to the column being edited; `as` gives null if it holds anything
            // else.
            var tag = (sender as TextBox).Tag;
            var columnInfo = tag as MappingColumnInfo;
            (DataContext as MappingModelUI).HandleWhenDataIndexChanged(columnInfo);
        }
        #endregion

        #region scrollviewer event
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Bottom edge of the visible area: offset 150 plus viewport 200 gives 350 and is
            // reported, while 100 plus 150 gives 250 and is ignored.
            var viewPortScrollHeight = e.VerticalOffset + e.ViewportHeight;
            if (viewPortScrollHeight < 300)
            {
                return;
            }

            (DataContext as MappingModelUI).HandleWhenScrollChange(viewPortScrollHeight);
        }

        /// <summary>
        /// Does the same work as the scroll handler but reads the named scrollViewer, for callers
        /// that are not handling a scroll event.
        /// </summary>
        public void HandleWhenScrollChange()
        {
            var viewPortScrollHeight = scrollViewer.VerticalOffset + scrollViewer.ViewportHeight;
            if (viewPortScrollHeight < 300)
            {
                return;
            }

            (DataContext as MappingModelUI).HandleWhenScrollChange(viewPortScrollHeight);
        }
        #endregion

        #region show selected checkbox event
        private void ShowSelectedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var mappingModel = DataContext as MappingModelUI;
            if (mappingModel != null)
            {
                mappingModel.UpdateShowSelectedColumn(true);
            }
        }

        private void ShowSelectedCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var mappingModel = DataContext as MappingModelUI;
            if (mappingModel != null)
            {
                mappingModel.UpdateShowSelectedColumn(false);
            }
        }
        #endregion

        #region combobox event
        /// <summary>
        /// Yes splits the text and maps each piece; No pastes the text unchanged into the combobox.
        /// </summary>
        private void PasteName(ComboBox cbb, string clipboardText, char pat)
        {
            if (MessageBox.Show("Do you want to add the lines below yourself?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                string[] arr = clipboardText.Split(pat);
                List<string> fieldList = new List<string>();

                foreach (string text in arr)
                {
                    // Whitespace at the ends, line breaks, tabs and commas are removed from each
                    // piece: "a\r\nb\n" split on '\n' gives "a", "b", and the empty last piece is
                    // dropped.
                    string txt = text.Trim().Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace(",", "");
                    if (txt.Length > 0)
                    {
                        fieldList.Add(txt);
                    }
                }

                if (fieldList.Count == 1)
                {
                    cbb.Text = fieldList[0];
                }
                else if (fieldList.Count > 1)
                {
                    // The starting column comes from the Tag, either a MappingColumnInfo or an
                    // index stored as text.
                    int index = cbb.Tag is MappingColumnInfo column ? column.Index : int.Parse(cbb.Tag.ToString());
                    var mappingModel = DataContext as MappingModelUI;
                    int safeCount = 0;

                    // The field moves on only when MapEmptyField accepts it, but the column index
                    // always moves on: with fields x and y from column 3, if column 4 refuses, x
                    // goes to 3 and y to 5.
                    for (int i = 0; i < fieldList.Count;)
                    {
                        if (mappingModel.MapEmptyField(fieldList[i], index))
                        {
                            i++;         
                        }

                        index++;
                        safeCount++;

                        // Stops after 10001 columns have been tried, so the loop ends even when no
                        // further column accepts a field.
                        if(safeCount > 10000)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                cbb.Text = clipboardText;
            }
        }

        private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+V with text on the clipboard is taken over; other keys keep their normal
            // combobox behaviour.
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V && Clipboard.ContainsText(TextDataFormat.Text))
            {
                // Handled stops the combobox's own paste from also inserting the text.
                e.Handled = true;

                var combobox = sender as ComboBox;
                string clipboardText = Clipboard.GetText(TextDataFormat.Text).Trim();

                // Newline wins over tab and tab over comma: "a,b\nc" is split on the newline into
                // "a,b" and "c", and commas are then removed, giving "ab" and "c".
                if (clipboardText.Contains("\n") || clipboardText.Contains("\t") || clipboardText.Contains(","))
                {
                    if (clipboardText.Contains("\n"))
                    {
                        PasteName(combobox, clipboardText, '\n');
                    }
                    else if (clipboardText.Contains("\t"))
                    {
                        PasteName(combobox, clipboardText, '\t');
                    }
                    else if (clipboardText.Contains(","))
                    {
                        PasteName(combobox, clipboardText, ',');
                    }
                    return;
                }
                else
                {
                    // Text with no separator replaces the combobox text directly, without a
                    // prompt.
                    combobox.Text = clipboardText;
                }
            }
        }
        #endregion

        #region button event
        /// <summary>
        /// The left button runs the single-field add; any other button runs
        /// HandleAddNewFieldsClick.
        /// </summary>
        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                var mappingModel = DataContext as MappingModelUI;
                if(mappingModel != null)
                {
                    mappingModel.HandleAddNewFieldClick();
                }
            }
            else
            {
                var mappingModel = DataContext as MappingModelUI;
                if (mappingModel != null)
                {
                    mappingModel.HandleAddNewFieldsClick();
                }
            }
        }
        #endregion

        /// <summary>
        /// The model is told only when the selection is a MongoDBFieldInfo and the Tag is the
        /// column it belongs to; any other case returns without action.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null)
            {
                return;
            }

            if (cb.SelectedItem == null)
            {
                return;
            }

            if (!(cb.SelectedItem is MongoDBFieldInfo))
            {
                return;
            }

            if (!(cb.Tag is MappingColumnInfo))
            {
                return;
            }

            var mappingModel = DataContext as MappingModelUI;
            if (mappingModel != null)
            {
                mappingModel.HandleSrcColumnChanged(cb.Tag as MappingColumnInfo, cb.SelectedItem as MongoDBFieldInfo);
            }
        }
    }
}
