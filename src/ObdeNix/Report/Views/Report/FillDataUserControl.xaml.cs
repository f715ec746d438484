/*
 * Wizard that edits a report table data source on a copy, so the caller's object changes only when
 * the wizard finishes. Page-enter handlers load connection and column-mapping data for the page
 * being shown, and each page change records its name on the copy.
 */
using ObdeNix.Report.ViewModels;
using System.Windows.Controls;
using System.Windows;
using Xceed.Wpf.Toolkit.Core;

namespace ObdeNix.Report.Views.Report
{
    /// <summary>
    /// Interaction logic for FillDataUserControl.xaml
    /// </summary>
    public partial class FillDataUserControl : UserControl
    {
        private ReportTableDataSource _reportTableDataSource;
        public FillDataUserControl(ReportTableDataSource viewModel)
        {
            InitializeComponent();

            _reportTableDataSource = viewModel;
            // Edits go to this copy; Wizard_Cancel discards it by closing, and Wizard_Finish hands
            // it the original to update.
            var newModel = new ReportTableDataSource();
            newModel.CopyFrom(viewModel);
            // A data source that is already filled opens in update mode.
            if (newModel.IsFilled)
            {
                newModel.IsUpdateMode = true;
            }
            DataContext = newModel;
        }

        private void Wizard_Cancel(object sender, RoutedEventArgs e)
        {
            var model = DataContext as ReportTableDataSource;
            model?.Close();
        }

        private void Wizard_Finish(object sender, CancelRoutedEventArgs e)
        {
            var model = DataContext as ReportTableDataSource;
            model?.Finish(_reportTableDataSource);
        }

        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            var wizard = sender as Xceed.Wpf.Toolkit.Wizard;
            var model = DataContext as ReportTableDataSource;
            if (model != null)
            {
                // The page's element Name is stored so the model knows which step is showing.
                model.CurrentPage = (wizard.CurrentPage as FrameworkElement).Name;
            }
        }

        private void SrcServer_Enter(object sender, RoutedEventArgs e)
        {
            var model = DataContext as ReportTableDataSource;
            // In update mode an empty table and view list is filled once on entering the page,
            // before the general per-entry refresh below.
            if (model != null && model.IsUpdateMode && model.SQLConnectionInfo.TableAndViewList.Count == 0)
            {
                model.SQLConnectionInfo.ShowUpdateTable();
            }
            if (model != null && model.SQLConnectionInfo!=null)
            {
                model.SQLConnectionInfo.UpdateWhenEnterPage();
            }
        }

        private void Mapping_Enter(object sender, RoutedEventArgs e)
        {
            var model = DataContext as ReportTableDataSource;
            if (model != null)
            {
                // Column mapping data is reloaded on each entry so it reflects the source chosen
                // on earlier pages, then the mapping control is refreshed.
                model.MappingInfo.LoadMappingColumnInfos();
                this.mappingUserControl.HandleWhenScrollChange();
            }
        }

        private void Mapping_Leave(object sender, RoutedEventArgs e)
        {
        }
    }
}
