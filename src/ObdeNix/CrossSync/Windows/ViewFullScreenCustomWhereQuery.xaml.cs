/*
 * Shows a where query or script in a large editor and gives bracketed field-name completion. The
 * constructor picks one of three AvalonEdit editors from the text: C# script, JSON for MongoDB, or
 * SQL. TextContent later reads from whichever editor was chosen. The Loaded handler hooks the
 * completion handlers to that same editor. Typing "[" opens a list of the distinct SQL column
 * names of the given mapping fields, each wrapped in brackets.
 */
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Views.Query;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.CodeCompletion;
using SQLServer2MongoDb.Base.Enum;
using System.Collections.ObjectModel;
using SQLServer2MongoDb.Models;
using Newtonsoft.Json;

namespace ObdeNix.CrossSync.Windows
{
    public partial class ViewFullScreenCustomWhereQuery : Window
    {
        /// <summary>
        /// Set only in the constructor; TextContent, the Loaded handler and the completion code all
        /// branch on it, so they stay on the same editor.
        /// </summary>
        private bool isScript = false;
        private CompletionWindow completionWindow = null;
        public string TextContent
        {
            get
            {
                // This branch mirrors the constructor's choice, so the text comes from the editor
                // that was filled and shown.
                if (!isScript) 
                {
                    if(_serverType == ServerTypeEnum.MongoDB)
                        return jsonTextBox.Text;
                    else
                        return sqlTextBox.Text;
                }
                else
                {
                    return csharpeTextBox.Text;
                }
            }
        }

        private ServerTypeEnum _serverType = ServerTypeEnum.MongoDB;
        private List<string> _fieldNameList = new List<string>();
        /// <summary>
        /// whereQuery is trimmed and searched without a null check, so callers must pass a non-null
        /// string; fieldList and title may be null.
        /// </summary>
        public ViewFullScreenCustomWhereQuery(ObservableCollection<MappingColumnInfo> fieldList, string whereQuery, ServerTypeEnum serverType, string title = null)
        {
            _serverType = serverType;
            InitializeComponent();
            if (title != null)
            {
                Title = title;
            }
            // Kiểm tra nếu là MongoDB nhưng query không phải JSON và có vẻ như là C# script
            if (serverType == ServerTypeEnum.MongoDB && 
                !whereQuery.Trim().StartsWith("{") && 
                (whereQuery.Contains("return ") || whereQuery.Contains("throw new ")))
            {
                // Đây có thể là C# script, hiển thị trong csharpeTextBox
                csharpeTextBox.Text = whereQuery;
                // Both non-script editors are hidden, so only the C# editor remains visible.
                sqlTextBox.Visibility = jsonTextBox.Visibility = Visibility.Hidden;
                csharpeTextBox.Visibility = Visibility.Visible;
                isScript = true;
            }
            else if (whereQuery.Contains("return ") || whereQuery.Contains("throw new "))
            {
                // For any server type, text containing "return " or "throw new " is treated as a
                // script; this also covers MongoDB text that starts with "{" but contains those
                // words.
                csharpeTextBox.Text = whereQuery;
                sqlTextBox.Visibility = jsonTextBox.Visibility = Visibility.Hidden;
                csharpeTextBox.Visibility = Visibility.Visible;
                isScript = true;
            }
            else if (serverType == ServerTypeEnum.MongoDB)
            {
                // Format JSON cho MongoDB
                jsonTextBox.Text = FormatJson(whereQuery);
            }
            else
            {
                // The SQL editor is shown and the JSON editor hidden, since SQL mode needs the
                // other editor than the MongoDB default.
                sqlTextBox.Text = whereQuery;
                sqlTextBox.Visibility = Visibility.Visible;
                jsonTextBox.Visibility = Visibility.Hidden;
            }
            // Field names are gathered in every mode, because the completion list is offered in
            // script, JSON and SQL editors alike.
            GroupFieldDict(fieldList);
            // The editor handlers are wired in Loaded rather than here.
            this.Loaded += ViewFullScreenCustomWhereQuery_Loaded;
        }

        private void GroupFieldDict(ObservableCollection<MappingColumnInfo> fieldList)
        {
            if (fieldList == null)
                return;
            foreach (var item in fieldList)
            {
                // The list keeps the first-seen order without repeats, for example two mapping
                // columns with SQL name "Id" give one "Id" entry.
                if(!_fieldNameList.Contains(item.SQLColumnName))
                {
                    _fieldNameList.Add(item.SQLColumnName);
                }
            }
        }

        private void ViewFullScreenCustomWhereQuery_Loaded(object sender, RoutedEventArgs e)
        {
            if (isScript)
            {
                csharpeTextBox.TextArea.TextEntering += TextArea_TextEntering;
                csharpeTextBox.TextArea.TextEntered += TextArea_TextEntered;
            }
            else
            {
                if (_serverType == ServerTypeEnum.MongoDB)
                {
                    jsonTextBox.TextArea.TextEntering += TextArea_TextEntering;
                    jsonTextBox.TextArea.TextEntered += TextArea_TextEntered;
                }
                else
                {
                    sqlTextBox.TextArea.TextEntering += TextArea_TextEntering;
                    sqlTextBox.TextArea.TextEntered += TextArea_TextEntered;
                }
            }
        }

        /// <summary>
        /// Format JSON string để hiển thị dạng đẹp (pretty print) cho MongoDB
        /// </summary>
        private string FormatJson(string json)
        {
            try
            {
                // Blank or whitespace-only input becomes an empty string instead of going to the
                // parser.
                if (string.IsNullOrWhiteSpace(json))
                    return string.Empty;
                
                // Parse và format lại JSON
                var parsedJson = JsonConvert.DeserializeObject(json);
                // Parsing and re-serializing with indentation turns compact text such as {"a":1}
                // into multi-line form; input that fails to parse drops to the catch and is
                // returned unchanged.
                return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch
            {
                // Nếu không parse được (có thể là C# script hoặc không phải JSON), trả về nguyên bản
                return json;
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            // The offset moves by the raw wheel delta, so a delta of 120 scrolls up 120 units;
            // marking the event handled keeps it from reaching outer scroll handlers.
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // A space, dot or bracket typed while the list is open first commits the
                // highlighted entry, and then the character itself is inserted.
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
            // Do not set e.Handled=true.
            // We still want to insert the character that was typed.
        }

        void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "[")
            {
                // Open code completion after the user has typed '[':
                completionWindow = new CompletionWindow((isScript ? csharpeTextBox : _serverType == ServerTypeEnum.MongoDB ? jsonTextBox : sqlTextBox).TextArea);
                // The completion window is attached to the same editor TextContent reads. Each "["
                // builds a fresh list of every gathered field as "[name]".
                IList<ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData> data = completionWindow.CompletionList.CompletionData;
                foreach (var item in _fieldNameList)
                {
                    data.Add(new MyCompletionData("[" + item + "]"));
                }
                completionWindow.Show();
                // Clearing the field on close stops TextEntering from forwarding keys to a window
                // that is gone, and lets the next "[" create a new one.
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
            else if (completionWindow != null && completionWindow.IsVisible)
            {
                // Close completion window nếu gõ ký tự khác
                completionWindow.Close();
            }
        }
    }
}
