/*
 * Edits a query's data-integrity settings in a dialog window. The control binds to a CloneUI copy
 * of the query's DataIntegrity, so typing changes only that copy. ShowCustomDialog opens the
 * window; Save builds a fresh DataIntegrityModel from the copy, drops empty filters, checks it and
 * closes, while Close sets the result to null. DataIntegrity therefore holds either the saved
 * model or null.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for DataIntegrityUserControl.xaml
    /// </summary>
    public partial class DataIntegrityUserControl : UserControl
    {
        #region Private Member

        /// <summary>
        /// Assigned by ShowCustomDialog; both button handlers call Close on it, so the control must
        /// be shown through ShowCustomDialog.
        /// </summary>
        private DialogWindow _dialog;
        private QueryViewModel _query;

        #endregion Private Member

        #region Public Member

        public DataIntegrityModel DataIntegrity { get; private set; }

        #endregion Public Member

        #region Constructors

        public DataIntegrityUserControl(QueryViewModel query)
        {
            _query = query;
            this.InitializeComponent();
            // query.Query.DataIntegrity must be non-null here, since CloneUI is called on it.
            this.DataContext = query.Query.DataIntegrity.CloneUI();
        }

        #endregion Constructors

        #region Public Method

        public void ShowCustomDialog()
        {
            _dialog = new DialogWindow(this, "Data Integrity");
            _dialog.ShowCustomDialog(0.8f, 0.8f);
        }

        #endregion Public Method

        #region Event Handler

        /// <summary>
        /// The result is built in a separate model; when validation fails the dialog stays open and
        /// DataIntegrity is cleared, so closing it then saves nothing.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new model is built on each click, so values from an earlier rejected attempt
                // never carry over.
                DataIntegrity = new DataIntegrityModel();
                DataIntegrity.CopyFrom(this.DataContext as DataIntegrityModel);
                DataIntegrity.RemoveEmptyFilter();
                // Adding the field to the collection requires a deleted-field name; empty or
                // whitespace-only names are rejected through the catch below.
                if (DataIntegrity.AddFieldToCollection && string.IsNullOrWhiteSpace(DataIntegrity.DeletedField))
                {
                    throw new Exception("Please enter deleted filed");
                }

                _dialog.Close();
            }
            catch (Exception ex)
            {
                DataIntegrity = null;
                MessageBox.Show(ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Null marks a cancel.
            this.DataIntegrity = null;
            _dialog.Close();
        }
        #endregion Event Handler
    }
}
