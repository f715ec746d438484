using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Globalization;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ResetQueryWindow.xaml
    /// </summary>
    public partial class ResetQueryWindow : Window
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private QueryViewModel _query;

        /// <summary>
        /// Shows the position the query syncs from next (LastOrderValue), which the caller has
        /// already filled. Save stores the edited text as a value of the same type.
        /// </summary>
        public ResetQueryWindow(QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            if (Global.MainWindow != null && Global.MainWindow.IsLoaded)
            {
                this.Owner = Global.MainWindow;
            }
            this.Title = "Reset Query " + query.Query.Name;
            this.orderColumnTxt.Text = query.InsertAndUpdateInfo.OrderColumnSelected?.SQLColumnName;
            this.orderValueTextBox.Text = ToText(query.LastOrderValue);
        }

        private static string ToText(object value)
        {
            if (value is DateTime date)
            {
                return date.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void StartValueButton_Click(object sender, RoutedEventArgs e)
        {
            this.orderValueTextBox.Text = ToText(_query.InsertAndUpdateInfo.GetStartOrderValue());
        }

        /// <summary>
        /// The text is parsed to the type of the current value, e.g. a DateTime position takes
        /// "2024-05-01 00:00:00.000"; text that does not parse keeps the window open.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            object value;
            try
            {
                var text = this.orderValueTextBox.Text.Trim();
                var current = _query.LastOrderValue;
                if (current is DateTime)
                {
                    value = DateTime.Parse(text, CultureInfo.InvariantCulture);
                }
                else if (current == null || current is string)
                {
                    value = text;
                }
                else
                {
                    value = Convert.ChangeType(text, current.GetType(), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            _query.LastOrderValue = value;
            AppSetting.Instance.SaveDetailQuery(_query.Query.Id);
            _query.AddLog(LogItem.Success("Reset query to order value: {0}", ToText(value)));
            this.Close();
        }
    }
}
