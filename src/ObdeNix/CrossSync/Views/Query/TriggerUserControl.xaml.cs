using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Views.Query
{
    /// <summary>
    /// Interaction logic for TriggerUserControl.xaml
    /// </summary>
    public partial class TriggerUserControl : UserControl
    {
        private DialogWindow _dialog;
        private QueryViewModel _query;

        /// <summary>
        /// Stays null unless Save is clicked; then it holds the edited trigger list.
        /// </summary>
        public TriggerModel Trigger { get; private set; }

        /// <summary>
        /// The list is edited in a copy whose commands are live, so Close leaves the query's
        /// triggers unchanged.
        /// </summary>
        public TriggerUserControl(QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            var trigger = new TriggerModel(true);
            if (query.Query.Trigger != null)
            {
                trigger.CopyFrom(query.Query.Trigger);
            }
            if (trigger.Triggers == null)
            {
                trigger.Triggers = new ObservableCollection<TriggerModel.TriggerInfoModel>();
            }
            this.DataContext = trigger;
        }

        public void ShowCustomDialog()
        {
            _dialog = new DialogWindow(this, "Triggers - " + _query.Query.Name);
            _dialog.ShowCustomDialog(1000, 500);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            this.Trigger = this.DataContext as TriggerModel;
            _dialog.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Trigger = null;
            _dialog.Close();
        }
    }
}
