/*
 * Hosts an AvalonEdit editor that shows a larger view of a text body, and hands the edited text
 * back through the string Content property once the window closes. The constructor loads the text
 * and shows one of two panels. After loading, typing in the editor drives a small completion
 * popup: TextEntered opens a fixed word list for certain characters, and TextEntering commits the
 * selected entry when a non-alphanumeric character is typed. The popup's Closed event clears the
 * shared completionWindow field, which both handlers check.
 */
namespace ObdeNix.CrossSync.Windows
{
    using ICSharpCode.AvalonEdit.CodeCompletion;
    using SQLServer2MongoDb.Views.Query;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    public partial class ExpandEmailBodyWindow : Window
    {
        /// <summary>
        /// The popup that is currently open, or null. TextEntering forwards keys only while this is
        /// set, and each popup's Closed handler resets it.
        /// </summary>
        private CompletionWindow completionWindow = null;

        /// <summary>
        /// Declared as a string, this hides the window's inherited Content, so callers read the
        /// text through this class's type. It holds the initial text until Closing overwrites it
        /// with the editor's text.
        /// </summary>
        public string Content { get; private set; }

        public ExpandEmailBodyWindow(string title, string content, bool showPanel1 = true)
        {
            this.Content = content;
            this.InitializeComponent();
            this.Title = title;
            this.contentTxt.Text = content;
            // One of the two panels is made visible here, and the other is left as the markup
            // defines it.
            if (showPanel1)
                this.panel1.Visibility = System.Windows.Visibility.Visible;
            else
                this.panel2.Visibility = System.Windows.Visibility.Visible;

            // Closing runs on each close path that raises it, so Content is refreshed from the
            // editor at that moment.
            this.Closing += new CancelEventHandler(this.ExpandEmailBodyWindow_Closing);
            this.Loaded += this.ExpandEmailBodyWindow_Loaded;
        }

        private void ExpandEmailBodyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The completion handlers are attached only once the window has loaded, so no popup
            // can open before that.
            this.contentTxt.TextArea.TextEntering += this.TextArea_TextEntering;
            this.contentTxt.TextArea.TextEntered += this.TextArea_TextEntered;
        }

        private void ExpandEmailBodyWindow_Closing(object sender, CancelEventArgs e)
        {
            // Copies the final editor text into Content as the window closes, so the caller can
            // read the edits afterwards.
            this.Content = this.contentTxt.Text;
        }

        /// <summary>
        /// When a popup is open and the first typed character is not a letter or digit (a space,
        /// dot or bracket), the selected entry is inserted before that character reaches the
        /// editor. Letters and digits pass through, so the popup keeps filtering.
        /// </summary>
        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && this.completionWindow != null)
            {
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    this.completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        /// <summary>
        /// Chooses a popup by the exact typed text, and case matters per branch: D/d and i/I work
        /// in both cases, f, r and t only in lower case, and J, G and Q only in upper case. Each
        /// branch replaces the field with a new popup, fills its list, shows it and returns. Any
        /// other text closes an open popup. Example: typing 'q' reaches the last check and closes a
        /// visible popup, while 'Q' opens the QueryVars list.
        /// </summary>
        private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "D" || e.Text == "d")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);

                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("data"));
                data.Add(new MyCompletionData("IDictionary<string, object>;"));
                this.completionWindow.Show();
                // Clearing the field on close stops TextEntering from sending keys to a popup that
                // is gone.
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "i" || e.Text == "I")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);

                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("data.item"));
                data.Add(new MyCompletionData("IDictionary<string, object>;"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "f")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("foreach"));
                data.Add(new MyCompletionData("for"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }
            if (e.Text == "r")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                this.completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("return"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }


            if (e.Text == "J")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                // Only this popup in this window sets an explicit width of 200.
                this.completionWindow.Width = 200;
                this.completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("JsonConvert.SerializeObject"));

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "t")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                this.completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("throw new Exception"));

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "G")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("GlobalVars.Get<"));
                data.Add(new MyCompletionData("GlobalVars.Set"));

                // Adds one entry per function name across every global function in the shared
                // settings, each prefixed with 'GlobalFunction.'. An empty settings list leaves
                // only the two GlobalVars entries.
                foreach (var item in SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    foreach (var func in item.Functions)
                    {
                        data.Add(new MyCompletionData("GlobalFunction." + func));
                    }
                }

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "Q")
            {
                this.completionWindow = new CompletionWindow(this.contentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("QueryVars.Get<"));
                data.Add(new MyCompletionData("QueryVars.Set"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            // Reached for any text that matched no trigger, such as a digit or punctuation. By
            // then TextEntering has already requested insertion for non-alphanumeric input.
            if (this.completionWindow != null && this.completionWindow.IsVisible)
                this.completionWindow.Close();
        }
    }
}
