/*
 * Lets the user name a global function and write its code in an AvalonEdit editor, which opens
 * either empty or preloaded from an existing model, and passes the result to whoever set OnSave.
 * Saving requires non-blank code. OnSave receives the trimmed name and code plus an action that
 * closes this window, so the caller decides whether the window should close. After Window_Loaded
 * runs, the editor uses a popup pattern: TextEntered opens a word list for trigger characters,
 * TextEntering commits the selection on punctuation, and the popup's Closed event clears
 * completionWindow.
 */
namespace ObdeNix.CrossSync.Windows
{
    using ICSharpCode.AvalonEdit.CodeCompletion;
    using SQLServer2MongoDb.Views.Query;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for GlobalFunctionWindow.xaml
    /// </summary>
    public partial class GlobalFunctionWindow : Window
    {
        /// <summary>
        /// Save callback that takes the name, the code and a close action. It must be assigned
        /// before the button is clicked, because it is invoked without a null check.
        /// </summary>
        public Action<string, string, Action> OnSave;
        /// <summary>
        /// Null when creating a new function; otherwise the function being edited. It is used only
        /// to fill the fields and to hide its own functions from the G list, and edits are not
        /// written back into it here.
        /// </summary>
        SQLServer2MongoDb.Models.GlobalFunctionModel _globalFunction;
        /// <summary>
        /// The popup that is currently open, or null. Each popup's Closed handler resets it.
        /// </summary>
        private CompletionWindow completionWindow = null;
        public GlobalFunctionWindow(Window owner)
        {
            this.Owner = owner;
            this.InitializeComponent();
        }

        /// <summary>
        /// Edit mode fills the fields after InitializeComponent, since the named controls exist
        /// only from then on.
        /// </summary>
        public GlobalFunctionWindow(Window owner, SQLServer2MongoDb.Models.GlobalFunctionModel globalFunction)
        {
            this._globalFunction = globalFunction;
            this.Owner = owner;
            this.InitializeComponent();
            this.nameTxt.Text = globalFunction.Name;
            this.functionContentTxt.Text = globalFunction.Code;
        }

        /// <summary>
        /// Scrolls by the raw wheel delta: one notch up (Delta 120) moves the offset up by 120
        /// units, and one notch down moves it down by the same amount. Marking the event handled
        /// stops nested controls from scrolling as well.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The name may be empty after trimming, because only the code is checked.
            var name = this.nameTxt.Text.Trim();
            var code = this.functionContentTxt.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Code is requied!");
                return;
            }

            // The window stays open unless the callback runs the close action it is given, for
            // example after a successful save.
            OnSave.Invoke(name, code, () => { this.Close(); });
        }
        /// <summary>
        /// With a popup open, a first typed character that is not a letter or digit inserts the
        /// selected entry before that character reaches the editor. Letters and digits keep
        /// filtering the list.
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
        /// Matches the exact typed text: c and C both open the connection list, t works only in
        /// lower case, and S, D, J, I, G and Q only in upper case. Each hit replaces
        /// completionWindow with a new popup and returns, while any other text closes a visible
        /// popup. Example: typing 's' opens nothing and closes any open list, while 'S' offers
        /// SQLServerRowData.
        /// </summary>
        private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "S")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                this.completionWindow.Width = 200;
                this.completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("SQLServerRowData"));
                this.completionWindow.Show();
                // Resetting the field when the popup closes keeps TextEntering from forwarding
                // keys to it.
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "D")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                this.completionWindow.Width = 200;
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("Dictionary<string, object>"));
                data.Add(new MyCompletionData("as IDictionary<string, object>()"));

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "J")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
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
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                this.completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("throw new Exception"));

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "I")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("IDictionary"));
                data.Add(new MyCompletionData("IMongoCollection<BsonDocument>"));
                data.Add(new MyCompletionData("IMongoDatabase"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }
            if (e.Text == "c" || e.Text == "C")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("SrcConnection"));
                data.Add(new MyCompletionData("DstConnection"));
                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
                return;
            }

            if (e.Text == "G")
            {
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("GlobalVars.Get<"));
                data.Add(new MyCompletionData("GlobalVars.Set"));

                // Adds 'GlobalFunction.' plus each function name from every saved global function
                // except the one being edited, matched by Id. For a new function (_globalFunction
                // is null), all of them are offered. Example: editing the entry with Id 3 lists
                // the functions of every other entry but not its own.
                foreach (var item in SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions)
                {
                    if (_globalFunction == null || _globalFunction.Id != item.Id)
                    {
                        foreach (var func in item.Functions)
                        {
                            data.Add(new MyCompletionData("GlobalFunction." + func));
                        }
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
                this.completionWindow = new CompletionWindow(this.functionContentTxt.TextArea);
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

            // Any text that triggers nothing ends here, such as a digit, a space or a lower-case
            // 's'.
            if (this.completionWindow != null && this.completionWindow.IsVisible)
                this.completionWindow.Close();
        }

        /// <summary>
        /// Until this runs, typing in the editor opens no popup, because the completion handlers
        /// are attached only here.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.functionContentTxt.TextArea.TextEntering += this.TextArea_TextEntering;
            this.functionContentTxt.TextArea.TextEntered += this.TextArea_TextEntered;
        }
    }
}
