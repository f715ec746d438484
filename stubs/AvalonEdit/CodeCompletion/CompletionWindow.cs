// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: a small window under the caret that lists completion entries and inserts the chosen
// one. Typing goes on in the editor; Up/Down choose, Enter/Tab or a double click insert, Escape
// or a click in the editor closes.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public class CompletionWindow : Window
    {
        private readonly TextBox _textBox;

        public CompletionWindow(TextArea textArea)
        {
            TextArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
            _textBox = textArea.TextBox;
            StartOffset = EndOffset = _textBox.CaretIndex;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            Width = 175;
            MaxHeight = 300;
            Owner = Window.GetWindow(textArea);

            CompletionList = new CompletionList();
            CompletionList.InsertionRequested += CompletionList_InsertionRequested;
            Content = CompletionList;

            _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            _textBox.TextChanged += TextBox_TextChanged;
            _textBox.PreviewMouseDown += TextBox_PreviewMouseDown;
            PlaceAtCaret();
        }

        public TextArea TextArea { get; }

        public CompletionList CompletionList { get; }

        /// <summary>
        /// Where the completed text starts: the caret when the window was opened.
        /// </summary>
        public int StartOffset { get; set; }

        /// <summary>
        /// Where the completed text ends: follows the caret while the user types.
        /// </summary>
        public int EndOffset { get; set; }

        protected override void OnClosed(EventArgs e)
        {
            _textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            _textBox.TextChanged -= TextBox_TextChanged;
            _textBox.PreviewMouseDown -= TextBox_PreviewMouseDown;
            base.OnClosed(e);
        }

        private void CompletionList_InsertionRequested(object sender, EventArgs e)
        {
            var item = CompletionList.SelectedItem;
            Close();
            if (item != null)
            {
                item.Complete(TextArea, new TextSegment(StartOffset, EndOffset - StartOffset), e);
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int caret = _textBox.CaretIndex;
            if (caret < StartOffset)
            {
                Close();
                return;
            }
            EndOffset = caret;
            CompletionList.SelectItem(_textBox.Text.Substring(StartOffset, EndOffset - StartOffset));
        }

        /// <summary>
        /// A click in the editor moves the caret away from the completed text.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    CompletionList.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    CompletionList.MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    if (CompletionList.SelectedItem != null)
                    {
                        CompletionList.RequestInsertion(e);
                        e.Handled = true;
                    }
                    else
                    {
                        Close();
                    }
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Opens the window just below the caret.
        /// </summary>
        private void PlaceAtCaret()
        {
            var source = PresentationSource.FromVisual(_textBox);
            if (source == null)
            {
                return;
            }
            Rect caret = _textBox.GetRectFromCharacterIndex(_textBox.CaretIndex);
            if (caret.IsEmpty)
            {
                return;
            }
            Point screen = _textBox.PointToScreen(caret.BottomLeft);
            Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
            Point position = fromDevice.Transform(screen);
            Left = position.X;
            Top = position.Y;
        }
    }
}
