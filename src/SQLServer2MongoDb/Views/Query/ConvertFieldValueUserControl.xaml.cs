/*
 * Provides the editor for a field-value conversion script, with popup word completion. The script
 * text is kept in step both ways: the Loaded handler copies the view model's FunctionContent into
 * the AvalonEdit box and registers a callback that posts later view-model changes back to it on
 * the UI thread, while TextEditor_TextChanged writes edits back to FunctionContent. TextEntered
 * opens a completion window whose word list depends on the typed character and on
 * IsFormatStringData. TextEntering commits the selected word when a non-alphanumeric character is
 * typed, and MyCompletionData.Complete writes the chosen word over the letter that opened the
 * window. Two buttons replace the whole script with fixed templates.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Editing;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for ConvertFieldValueUserControl.xaml
    /// </summary>
    public partial class ConvertFieldValueUserControl : UserControl
    {
        #region Private Member

        /// <summary>
        /// The open completion popup, or null when none is showing; each window's Closed handler
        /// resets it to null, so TextEntering only forwards keys while a popup is open.
        /// </summary>
        private CompletionWindow completionWindow;

        #endregion Private Member

        #region Constructors

        /// <summary>
        /// The view model becomes the DataContext at once, but the editor text and the key hooks
        /// are set up only in the Loaded handler.
        /// </summary>
        public ConvertFieldValueUserControl(ConvertFieldValueViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            this.Loaded += ConvertFieldValueUserControl_Loaded;
        }

        #endregion Constructors

        #region Event Handler

        private void ConvertFieldValueUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ConvertFieldValueViewModel;
            // Copies the current script into the editor once; later changes arrive through the
            // OnContentChanged callback below.
            this.functionContentTxt.Text = viewModel.FunctionContent;
            viewModel.OnContentChanged = (newContent) =>
            {
                // BeginInvoke queues the assignment on the control's dispatcher, so the callback
                // can be raised from a thread other than the UI thread without touching the editor
                // directly.
                this.Dispatcher.BeginInvoke(new Action(() => functionContentTxt.Text = newContent));
            };

            // TextEntering runs before a character is inserted and TextEntered after it, so a
            // popup is committed before the new character lands and opened once the trigger letter
            // is already in the document.
            this.functionContentTxt.TextArea.TextEntering += TextArea_TextEntering;
            this.functionContentTxt.TextArea.TextEntered += TextArea_TextEntered;
        }

        /// <summary>
        /// Because e is not marked handled, the typed character is still inserted after the
        /// selection; with "JsonConvert.SerializeObject" selected, typing "(" first inserts that
        /// word and then the bracket.
        /// </summary>
        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            // The length check guards the e.Text[0] read below; with no popup open nothing
            // happens.
            if (e.Text.Length > 0 && completionWindow != null)
            {
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        /// <summary>
        /// Chooses the completion list from the character just typed. Matching is exact and
        /// case-sensitive: "C", "J", "t", "I", "G", "Q" and "r" accept only that case, while
        /// "M"/"m", "s"/"S" and "d"/"D" accept both. Every branch creates a new window and shows it
        /// at once.
        /// </summary>
        private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            var viewModel = this.DataContext as ConvertFieldValueViewModel;
            // In format-string mode the only vocabulary is responseData, opened by "r"; the other
            // trigger letters do nothing here.
            if (viewModel.IsFormatStringData)
            {
                if (e.Text == "r")
                {
                    // The CompletionWindow is tied to the editor's TextArea and starts its
                    // completion segment at the caret, which sits just after the trigger letter.
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("responseData"));

                    completionWindow.Show();
                    // Subscribing to Closed after Show still catches the close; clearing the field
                    // stops TextEntering from calling into a closed window.
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else
                {
                    // Any other typed text closes a visible popup, so a list stays up only until
                    // the next character is typed.
                    if (completionWindow != null)
                    {
                        if (completionWindow.IsVisible)
                        {
                            completionWindow.Close();
                        }
                    }
                }
            }
            else
            {
                if (e.Text == "C")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("Collection"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "M" || e.Text == "m")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    // Several entries share one list here; all have the same priority, so none is
                    // ranked above the others.
                    data.Add(new MyCompletionData("MongoDb"));
                    data.Add(new MyCompletionData("mongoData"));
                    data.Add(new MyCompletionData("mongoValue"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "r")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("rowData"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "s" || e.Text == "S")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("subQuery"));
                    data.Add(new MyCompletionData("subQueries"));
                    data.Add(new MyCompletionData("SrcConnection"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "d" || e.Text == "D")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("DstConnection"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "J")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                    // This is the only popup given a fixed width, 200.
                    completionWindow.Width = 200;

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("JsonConvert.SerializeObject"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "t")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("throw new Exception"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "I")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("IDictionary"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "G")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    // The Get entry ends with "<", leaving the caret where a type argument
                    // follows.
                    data.Add(new MyCompletionData("GlobalVars.Get<"));
                    data.Add(new MyCompletionData("GlobalVars.Set"));
                    // The G list also takes every function name of every GlobalFunctions group
                    // from settings, prefixed with "GlobalFunction."; a group holding functions A
                    // and B adds "GlobalFunction.A" and "GlobalFunction.B", and with no groups
                    // only the two GlobalVars entries remain.
                    foreach (var item in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        foreach (var globalFunction in item.Functions)
                        {
                            data.Add(new MyCompletionData("GlobalFunction." + globalFunction));
                        }
                    }

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else if (e.Text == "Q")
                {
                    completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);

                    var data = completionWindow.CompletionList.CompletionData;
                    data.Add(new MyCompletionData("QueryVars.Get<"));
                    data.Add(new MyCompletionData("QueryVars.Set"));

                    completionWindow.Show();
                    completionWindow.Closed += delegate {
                        completionWindow = null;
                    };
                }
                else
                {
                    // Same closing rule as in format-string mode: a non-trigger character closes a
                    // visible popup.
                    if (completionWindow != null)
                    {
                        if (completionWindow.IsVisible)
                        {
                            completionWindow.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the editor's whole text into FunctionContent, keeping the view model's copy of
        /// the script current after each change.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            var viewModel = this.DataContext as ConvertFieldValueViewModel;
            viewModel.FunctionContent = this.functionContentTxt.Text;
        }

        /// <summary>
        /// Clicking the surrounding border gives keyboard focus to the editor, so a click outside
        /// the text area still lets the user type.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.functionContentTxt.Focus();
        }

        /// <summary>
        /// Scrolls the outer ScrollViewer by the raw wheel delta: a notch reporting Delta 120
        /// lowers VerticalOffset by 120. Marking the event handled stops it from being processed
        /// further.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Replaces the whole script, discarding what was there, with a template that undoes
        /// backslash-escaped quotes in responseData, strips one pair of surrounding quotes when
        /// present, and returns the result.
        /// </summary>
        private void FormatBackslashButton_Click(object sender, RoutedEventArgs e)
        {
            this.functionContentTxt.Text = "responseData = responseData.Replace(\"\\\\\\\"\", \"\\\"\");\n" +
                "responseData = responseData.Replace(\"\\\\\\\\\\\"\", \"\\\\\\\"\");\n" +
                "\n" +
                "if (responseData.StartsWith(\"\\\"\") && responseData.EndsWith(\"\\\"\"))\n" +
                "    responseData = responseData.Substring(1, responseData.Length - 2);\n" +
                "\n" +
                "return responseData;";
        }

        /// <summary>
        /// Replaces the whole script with a template that keeps only the ASCII letters and digits
        /// of responseData; for input "a-b_1" it returns "ab1". Its lines end in "\r\n", unlike the
        /// "\n" used by the other template.
        /// </summary>
        private void FormatSpecialButton_Click(object sender, RoutedEventArgs e)
        {
            this.functionContentTxt.Text = "var sb = new StringBuilder();\r\n" +
                "foreach (char c in responseData) {\r\n" +
                "  if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) {\r\n" +
                "     sb.Append(c);\r\n" +
                "  }\r\n" +
                "}\r\n" +
                "return sb.ToString();";
        }

        #endregion Event Handler
    }

    /// <summary>
    /// Completion entry holding one fixed word; the list shows the word itself with no icon, a
    /// "Description for" text built from it, and priority 1 for every entry.
    /// </summary>
    public class MyCompletionData : ICompletionData
    {
        public MyCompletionData(string text)
        {
            this.Text = text;
        }

        public System.Windows.Media.ImageSource Image
        {
            get { return null; }
        }

        public string Text { get; private set; }

        // Use this property if you want to show a fancy UIElement in the list.
        public object Content
        {
            get { return this.Text; }
        }

        public object Description
        {
            get { return "Description for " + this.Text; }
        }

        public double Priority { get { return 1; } }

        public void Complete(TextArea textArea, ICSharpCode.AvalonEdit.Document.ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            // Replacement starts one character before the completion segment so the letter that
            // opened the popup is overwritten too. Typing "r" at offset 10 moves the caret to 11,
            // so the segment starts at 11 with length 0; Complete then replaces offset 10, length
            // 1, turning "r" into "responseData".
            textArea.Document.Replace(completionSegment.Offset - 1, completionSegment.Length + 1, this.Text);
        }
    }
}
