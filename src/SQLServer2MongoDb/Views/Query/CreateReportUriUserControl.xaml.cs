/*
 * Hosts the form for a query, using the QueryViewModel passed in or creating a new one when the
 * constructor got none. All setup waits for the Loaded event: data sources get their edit mode,
 * the view model becomes the DataContext, its user groups are loaded and the name box receives
 * focus. Destroy detaches the grid's content and the DataContext when the control is discarded.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for CreateReportUriUserControl.xaml
    /// </summary>
    public partial class CreateReportUriUserControl : UserControl
    {
        #region Private Member

        private QueryViewModel _queryViewModel;

        #endregion Private Member

        #region Constructors

        public CreateReportUriUserControl(QueryViewModel viewModel = null)
        {
            _queryViewModel = viewModel;
            this.InitializeComponent();
            this.Loaded += CreateReportUriUserControl_Loaded;
        }

        private void CreateReportUriUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_queryViewModel == null)
            {
                _queryViewModel = new QueryViewModel();
            }
            else
            {
                if (_queryViewModel.DataSources != null)
                {
                    foreach (var item in _queryViewModel.DataSources)
                    {
                        // A data source that is not yet filled is always editable; a filled one
                        // follows the query's own IsUpdateMode.
                        if (!item.IsFilled)
                        {
                            item.IsUpdateMode = true;
                        }
                        else
                        {
                            item.IsUpdateMode = _queryViewModel.IsUpdateMode;
                        }
                    }
                }
            }

            // The DataContext is set only after the edit modes are adjusted, and LoadUserGroup
            // runs on the same view model the view is bound to.
            this.DataContext = _queryViewModel;
            _queryViewModel.LoadUserGroup();

            // Focus is posted through BeginInvoke instead of being called directly, so it runs
            // after the Loaded handler has returned.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.nameTxt.Focus();
            }));
        }

        #endregion Constructors

        public void Destroy()
        {
            // The null check only skips a needless assignment; after Destroy the grid is empty and
            // the control holds no view model.
            rootGrid.Children.Clear();
            if (this.DataContext != null)
            {
                this.DataContext = null;
            }
        }
    }
}
