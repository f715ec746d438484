/*
 * Code-behind for the query-creation wizard control; construction only loads the layout defined in
 * its XAML.
 */
using SQLServer2MongoDb.ViewModels;
using System.Windows.Controls;

namespace ObdeNix.Report.Views.Query
{
    /// <summary>
    /// Interaction logic for CreateQueryWizardUserControl.xaml
    /// </summary>
    public partial class CreateQueryWizardUserControl : UserControl
    {
        public CreateQueryWizardUserControl(QueryViewModel query = null)
        {
            InitializeComponent();
        }

        public void Destroy()
        {
        }
    }
}
