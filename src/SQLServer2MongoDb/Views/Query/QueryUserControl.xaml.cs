/*
 * Handles the query log view: clicks on message lines and keeping the output scrolled to the end.
 * A click copies the line's text to the clipboard and, depending on its prefix, opens an exported
 * file or a URL, or asks the QueryViewModel to stop auto-resume. A ScrollViewer handler keeps
 * AutoScroll in step with whether the user has left the bottom, and follows new content only while
 * it is set.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for QueryUserControl.xaml
    /// </summary>
    public partial class QueryUserControl : UserControl
    {
        #region Private Member

        /// <summary>
        /// Starts true so output added before any user scroll is followed.
        /// </summary>
        private bool AutoScroll = true;

        #endregion Private Member

        #region Constructors

        public QueryUserControl()
        {
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Event Handler

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                TextBlock tb = sender as TextBlock;
                // Copying happens first, for every clicked line, whatever its prefix.
                System.Windows.Forms.Clipboard.SetText(tb.Text);
                if (tb.Text != null && tb.Text.StartsWith("Export successful file: "))
                {
                    Process.Start(tb.Text.Substring("Export successful file: ".Length));
                }
                else if (tb.Text != null && tb.Text.StartsWith("View url: http"))
                {
                    Process.Start(tb.Text.Substring("View url: ".Length));
                }
                else if (tb.Text != null && tb.Text.StartsWith("Download url: http"))
                {
                    Process.Start(tb.Text.Substring("Download url: ".Length));
                }
                else if (tb.Text != null && tb.Text.Contains("click here if you want to stop"))
                {
                    (this.DataContext as QueryViewModel).IsNeedStopAutoResumeQuery = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ExtentHeightChange of zero means the content kept its size, so the scroll came from the
        /// user; the bottom test compares VerticalOffset with ScrollableHeight exactly. When the
        /// extent changes with AutoScroll set, scrolling to ExtentHeight lands at the bottom.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange == 0)
            {   // Content unchanged : user scroll event
                if ((e.Source as ScrollViewer).VerticalOffset == (e.Source as ScrollViewer).ScrollableHeight)
                {   // Scroll bar is in bottom
                    // Set auto scroll mode
                    AutoScroll = true;
                }
                else
                {   // Scroll bat is NOT at bottom
                    // Unset auto scroll mode
                    AutoScroll = false;
                }
            }

            // Content scroll event : auto scroll eventf
            if (AutoScroll && e.ExtentHeightChange != 0)
            {   // Content changed and auto scroll mode set
                // Autoscroll
                (e.Source as ScrollViewer).ScrollToVerticalOffset((e.Source as ScrollViewer).ExtentHeight);
            }
        }

        #endregion Event Handler
    }
}
