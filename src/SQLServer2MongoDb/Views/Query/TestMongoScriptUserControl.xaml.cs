/*
 * Runs a MongoDB script and shows its output in a dialog: normal messages are added to txtMessage
 * as lines, and error messages are added in red.
 */
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Styles;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for TestMongoScriptUserControl.xaml
    /// </summary>
    public partial class TestMongoScriptUserControl : UserControl
    {
        public TestMongoScriptUserControl()
        {
            InitializeComponent();
        }

        public void ShowCustomDialog(string script, QueryViewModel query)
        {
            // The script runs on its own thread, so the dialog can open while output is still
            // arriving.
            Thread thread = new Thread(delegate ()
            {
                MongoDbHelper.ExecScript(script, query,
                 message =>
                 {
                     // txtMessage belongs to the UI thread, so each message is added through
                     // Dispatcher.Invoke.
                     this.Dispatcher.Invoke(() =>
                     {
                         txtMessage.Inlines.Add(new Run(message));
                         txtMessage.Inlines.Add(new LineBreak());
                     });
                 },
                message =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        txtMessage.Inlines.Add(new Run(message) { Foreground = Brushes.Red });
                        txtMessage.Inlines.Add(new LineBreak());
                    });
                });
            });
            // The thread starts before the dialog is created, so early messages may already be in
            // the text when it appears.
            thread.Start();

            DialogWindow d = new DialogWindow(this, "test script");
            // The dialog is sized to 90% of the configured dialog width and height, with fractions
            // cut off by the int cast.
            d.ShowCustomDialog((int)(SizeManager.Instance.Dialog.Width * 0.9), (int)(SizeManager.Instance.Dialog.Height * 0.9));
        }
    }
}
