// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: the editing surface is a plain multi-line text box that reports typed text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : Decorator
    {
        public TextArea()
        {
            TextBox = new TextBox
            {
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.NoWrap,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Child = TextBox;
            Document = new TextDocument(TextBox);

            // Before the text box inserts typed text; a handler may accept a completion first or
            // set Handled to drop the text.
            TextBox.PreviewTextInput += (sender, e) => TextEntering?.Invoke(this, e);
            // The text box handles TextInput itself, so listen to handled events: this runs after
            // the text is in the document.
            TextBox.AddHandler(TextCompositionManager.TextInputEvent, new TextCompositionEventHandler((sender, e) => TextEntered?.Invoke(this, e)), true);
        }

        public event TextCompositionEventHandler TextEntering;

        public event TextCompositionEventHandler TextEntered;

        public TextDocument Document { get; }

        internal TextBox TextBox { get; }
    }
}
