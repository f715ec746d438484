/*
 * Application startup refuses to run a second copy unless "-auto-restart" is the first argument,
 * then hooks unhandled domain exceptions so they are logged and shown. Also holds two text-changed
 * handlers for search boxes inside combo box templates. One filters the combo's items by a
 * lower-case substring. The other leaves the list unfiltered and scrolls to the best-matching
 * MongoDBFieldInfo item, ranking matches by how much of the field name the search text covers.
 */
using ObdeNix.CrossSync.Models;
using ObdeNix.Report.Services;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Configuration.Internal;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The restart path in MainWindow launches the new instance with "-auto-restart" while
            // the old one may still be alive, so the duplicate check is skipped for that case.
            if (e.Args.Length == 0 || e.Args[0] != "-auto-restart")
            {
                if (IsAppAreadyRunning())
                {
                    MessageBox.Show("Already an instance is running...");
                    Application.Current.Shutdown();
                    StartupUri = null; //temporary page hide before shutdown
                    return;
                }
            }
            // Registered only when startup goes ahead.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnStartup(e);
        }

        private bool IsAppAreadyRunning()
        {
            Process proc = Process.GetCurrentProcess();
            // The count includes the current process, so more than one means another process has
            // the same name; any same-named process counts, whatever its path.
            int count = Process.GetProcesses().Where(p => p.ProcessName == proc.ProcessName).Count();
            return count > 1;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogWriter.WriteLogToFile(LogTypeEnum.Error, "CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString());
            System.Windows.MessageBox.Show("UnhandledException: " + e.ExceptionObject.ToString());
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                // The text is not trimmed here, unlike the second handler, so leading or trailing
                // spaces take part in the match.
                string searchText = tb.Text.ToLower();
                ComboBox combo = tb.TemplatedParent as ComboBox;
                if (combo != null)
                {
                    // Keeps items whose lower-cased ToString contains the text; empty text matches
                    // every item.
                    combo.Items.Filter = item => item.ToString().ToLower()?.Contains(searchText) ?? false;
                }
            }
        }

        private void SearchTextBox2_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                string searchText = tb.Text.Trim().ToLower();
                ComboBox combo = tb.TemplatedParent as ComboBox;
                if (combo != null)
                {
                    // Best match so far: the first containing item is taken, a later exact match
                    // replaces it, and any other later item replaces it only with a strictly
                    // higher percent, so ties keep the earlier item.
                    short finalPercent = 0;
                    var itemIndex = 0;
                    int finalIndex = -1;
                    foreach (var item in combo.Items)
                    {
                        // Items of other types, and every item when the search is empty, are
                        // skipped, but itemIndex still advances so it stays the item's position in
                        // the list.
                        if (item is MongoDBFieldInfo col && searchText.Length > 0)
                        {
                            var text = col.MongoFieldName.ToLower();
                            if (text.Contains(searchText))
                            {
                                if (finalIndex == -1)
                                {
                                    finalIndex = itemIndex;
                                    finalPercent = GetPercent(text, searchText);
                                }
                                else if (text == searchText)
                                {
                                    finalIndex = itemIndex;
                                    finalPercent = 100;
                                }
                                else
                                {
                                    if (GetPercent(text, searchText) > finalPercent)
                                    {
                                        finalIndex = itemIndex;
                                        finalPercent = GetPercent(text, searchText);
                                    }
                                }
                            }
                        }
                        itemIndex++;
                    }
                    // Nothing scrolls when no item contains the text.
                    if (finalIndex != -1)
                    {
                        this.GetScrollViewer(tb).ScrollToVerticalOffset(finalIndex);
                    }
                }
            }
        }

        private short GetPercent(string value, string search)
        {
            if (value == search)
            {
                return 100;
            }
            // Share of the value's length covered by the search, truncated. Example: "id" against
            // "userid" gives 2*100/6 = 33, against "id2" 66, so "id2" wins.
            return (short)(search.Length * 100f / (float)value.Length);
        }

        private ScrollViewer GetScrollViewer(TextBox element)
        {
            // Relies on the template layout: the text box's parent must be a Grid whose second
            // child is the ScrollViewer.
            var popup = element.Parent as Grid;
            return popup.Children[1] as ScrollViewer;
        }
    }
}
