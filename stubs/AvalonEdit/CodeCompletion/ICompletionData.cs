// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: one entry of a completion list.
using System;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        string Text { get; }

        /// <summary>
        /// What the list shows for the entry.
        /// </summary>
        object Content { get; }

        /// <summary>
        /// Shown as the entry's tooltip.
        /// </summary>
        object Description { get; }

        /// <summary>
        /// Puts the entry into the document in place of the completion segment.
        /// </summary>
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }
}
