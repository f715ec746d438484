// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: the list of a completion window.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public class CompletionList : ContentControl
    {
        private readonly ObservableCollection<ICompletionData> _completionData = new ObservableCollection<ICompletionData>();

        public CompletionList()
        {
            var itemTemplate = new DataTemplate();
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ICompletionData.Content)));
            text.SetBinding(ToolTipProperty, new Binding(nameof(ICompletionData.Description)));
            itemTemplate.VisualTree = text;

            ListBox = new ListBox { ItemsSource = _completionData, ItemTemplate = itemTemplate, Focusable = false };
            ListBox.MouseDoubleClick += (sender, e) =>
            {
                if (SelectedItem != null)
                {
                    RequestInsertion(e);
                }
            };
            Content = ListBox;
        }

        /// <summary>
        /// Raised when the selected entry is to be inserted.
        /// </summary>
        public event EventHandler InsertionRequested;

        public IList<ICompletionData> CompletionData
        {
            get { return _completionData; }
        }

        public ICompletionData SelectedItem
        {
            get { return ListBox.SelectedItem as ICompletionData; }
        }

        internal ListBox ListBox { get; }

        /// <summary>
        /// Asks the window to insert the selected entry; the arguments reach ICompletionData.Complete.
        /// </summary>
        public void RequestInsertion(EventArgs e)
        {
            InsertionRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Selects the first entry that starts with the text typed so far, or none.
        /// </summary>
        internal void SelectItem(string typed)
        {
            ICompletionData match = null;
            if (!string.IsNullOrEmpty(typed))
            {
                foreach (var item in _completionData)
                {
                    if (item.Text != null && item.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    {
                        match = item;
                        break;
                    }
                }
            }
            ListBox.SelectedItem = match;
            if (match != null)
            {
                ListBox.ScrollIntoView(match);
            }
        }

        /// <summary>
        /// Moves the selection by delta entries, staying inside the list.
        /// </summary>
        internal void MoveSelection(int delta)
        {
            if (_completionData.Count == 0)
            {
                return;
            }
            int index = Math.Max(0, Math.Min(_completionData.Count - 1, ListBox.SelectedIndex + delta));
            ListBox.SelectedIndex = index;
            ListBox.ScrollIntoView(ListBox.SelectedItem);
        }
    }
}
