// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: a plain code editor, a text box with an optional line-number gutter and no syntax
// colouring.
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : UserControl
    {
        public static readonly DependencyProperty ShowLineNumbersProperty =
            DependencyProperty.Register(nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
                new PropertyMetadata(false, (d, e) => ((TextEditor)d).UpdateLineNumbers()));

        /// <summary>
        /// The definition is only stored; this stub colours no text, unlike AvalonEdit, which
        /// highlights the document with it.
        /// </summary>
        public static readonly DependencyProperty SyntaxHighlightingProperty =
            DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
            ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
                new FrameworkPropertyMetadata(ScrollBarVisibility.Auto));

        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
            ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
                new FrameworkPropertyMetadata(ScrollBarVisibility.Auto));

        private readonly TextBlock _lineNumbers;
        private int _lineCount;

        public TextEditor()
        {
            Focusable = true;
            IsTabStop = false;

            TextArea = new TextArea();
            TextArea.TextBox.TextChanged += (sender, e) =>
            {
                UpdateLineNumbers();
                TextChanged?.Invoke(this, EventArgs.Empty);
            };

            _lineNumbers = new TextBlock
            {
                Foreground = Brushes.Gray,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(2, 0, 6, 0),
                Visibility = Visibility.Collapsed
            };

            var panel = new DockPanel();
            DockPanel.SetDock(_lineNumbers, Dock.Left);
            panel.Children.Add(_lineNumbers);
            panel.Children.Add(TextArea);

            var scrollViewer = new ScrollViewer { Content = panel, Focusable = false };
            scrollViewer.SetBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                new System.Windows.Data.Binding(nameof(HorizontalScrollBarVisibility)) { Source = this });
            scrollViewer.SetBinding(ScrollViewer.VerticalScrollBarVisibilityProperty,
                new System.Windows.Data.Binding(nameof(VerticalScrollBarVisibility)) { Source = this });
            Content = scrollViewer;
            UpdateLineNumbers();
        }

        /// <summary>
        /// Raised after every change of the text.
        /// </summary>
        public event EventHandler TextChanged;

        public TextArea TextArea { get; }

        public string Text
        {
            get { return TextArea.Document.Text; }
            set { TextArea.Document.Text = value; }
        }

        public bool ShowLineNumbers
        {
            get { return (bool)GetValue(ShowLineNumbersProperty); }
            set { SetValue(ShowLineNumbersProperty, value); }
        }

        public IHighlightingDefinition SyntaxHighlighting
        {
            get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
            set { SetValue(SyntaxHighlightingProperty, value); }
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        /// <summary>
        /// Focus given to the editor goes on to its text box.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                TextArea.TextBox.Focus();
            }
        }

        private void UpdateLineNumbers()
        {
            if (_lineNumbers == null)
            {
                return;
            }
            _lineNumbers.Visibility = ShowLineNumbers ? Visibility.Visible : Visibility.Collapsed;
            var text = TextArea.TextBox.Text;
            int lineCount = 1;
            foreach (var c in text)
            {
                // Only '\n' adds a line number here, so a lone '\r' adds none, while AvalonEdit's
                // document counts '\r', '\n' and "\r\n" as line breaks.
                if (c == '\n')
                {
                    lineCount++;
                }
            }
            if (lineCount == _lineCount)
            {
                return;
            }
            _lineCount = lineCount;
            var numbers = new StringBuilder();
            for (int i = 1; i <= lineCount; i++)
            {
                numbers.Append(i);
                if (i < lineCount)
                {
                    numbers.Append('\n');
                }
            }
            _lineNumbers.Text = numbers.ToString();
        }
    }
}
