/*
 * Edits a MongoDB script in a dialog and lets it be test-run. The given ExecuteScriptModel is
 * itself the DataContext, not a copy, and each editor change is written to its Script property at
 * once. When loaded, the control requires a MongoDB bin path in the general settings, opening the
 * settings page if it is missing and closing the dialog if it is still missing afterwards. Save
 * exposes the model through ExecuteScript, Close leaves ExecuteScript null, and Test opens a
 * separate dialog with the trimmed script.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using ICSharpCode.AvalonEdit.CodeCompletion;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for ExecuteMongoScriptUserControl.xaml
    /// </summary>
    public partial class ExecuteMongoScriptUserControl : UserControl
    {
        #region Private Member

        /// <summary>
        /// Assigned in ShowCustomDialog before the window is shown, which lets the Loaded handler
        /// close it.
        /// </summary>
        private DialogWindow _dialog;
        private QueryViewModel _query;

        #endregion Private Member

        #region Public Member

        public ExecuteScriptModel ExecuteScript { get; private set; }

        #endregion Public Member

        #region Constructors && Destructors

        public ExecuteMongoScriptUserControl(ExecuteScriptModel viewModel, QueryViewModel query)
        {
            this.InitializeComponent();

            _query = query;

            this.DataContext = viewModel;
            // The editor is filled directly from Script; functionContentTxt_TextChanged then
            // pushes edits back.
            this.functionContentTxt.Text = viewModel.Script;

            this.Loaded += ExecuteMongoScriptUserControl_Loaded;
        }

        #endregion Constructors && Destructors

        #region Event Handler

        private void ExecuteMongoScriptUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
            {
                MessageBox.Show("Please select mongodb bin path to continue!");
                Global.LayoutViewModel.ShowSetting("MongoDb");
                // The path is read again after ShowSetting returns; only if it is still empty is
                // the dialog closed.
                if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
                {
                    this._dialog.Close();
                }
            }
        }

        /// <summary>
        /// Edits go straight into the passed model, so a null ExecuteScript after Close does not
        /// undo changes already typed.
        /// </summary>
        private void functionContentTxt_TextChanged(object sender, EventArgs e)
        {
            var viewModel = this.DataContext as ExecuteScriptModel;
            viewModel.Script = this.functionContentTxt.Text;
        }

        #endregion Event Handler

        #region Public Method

        public void ShowCustomDialog()
        {
            _dialog = new DialogWindow(this, "Execute mongodb script");
            _dialog.ShowCustomDialog();
        }

        #endregion Public Method

        #region Event Handler

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            this.ExecuteScript = this.DataContext as ExecuteScriptModel;

            _dialog.Close();
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only script is not tested; otherwise the trimmed text goes to
            // the test dialog together with the current query.
            if (string.IsNullOrWhiteSpace(this.functionContentTxt.Text))
            {
                return;
            }

            var testScriptDialog = new TestMongoScriptUserControl();
            testScriptDialog.ShowCustomDialog(this.functionContentTxt.Text.Trim(), _query);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.ExecuteScript = null;
            _dialog.Close();
        }

        #endregion Event Handler
    }
}
