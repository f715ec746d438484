// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: the document is the text of the editor's text box.
using System;
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class TextDocument
    {
        private readonly TextBox _textBox;

        internal TextDocument(TextBox textBox)
        {
            _textBox = textBox;
        }

        public string Text
        {
            get { return _textBox.Text; }
            set { _textBox.Text = value ?? string.Empty; }
        }

        /// <summary>
        /// Replaces length characters at offset with text and leaves the caret after the new text.
        /// </summary>
        public void Replace(int offset, int length, string text)
        {
            var current = _textBox.Text;
            if (offset < 0 || length < 0 || offset + length > current.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), $"Segment {offset}+{length} is outside the document (length {current.Length}).");
            }
            text = text ?? string.Empty;
            _textBox.Select(offset, length);
            _textBox.SelectedText = text;
            _textBox.Select(offset + text.Length, 0);
        }
    }
}
