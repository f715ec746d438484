/*
 * Code-behind for a settings screen, which routes the UI's events to a SettingViewModel created on
 * load and set as the DataContext. Row controls carry their data object in Tag, and each handler
 * casts Tag to the type it expects (User, ApiKey, UserGroup, GlobalFunctionModel or
 * ChangeConnectionModel) and does nothing when the cast yields null. Field edits call the view
 * model's Update method right away, while user, API key and group deletes first ask for a Yes.
 * Changing a connection opens a modal server window and, on save, writes the new connection into
 * each selected query and saves it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ObdeNix.Report.Models;
using ObdeNix.CrossSync.Models;

using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;


namespace SQLServer2MongoDb.Views.Setting
{
    /// <summary>
    /// Interaction logic for SettingUserControl.xaml
    /// </summary>
    public partial class SettingUserControl : UserControl
    {
        /// <summary>
        /// Must be assigned before Loaded fires, because the Loaded handler passes it to the view
        /// model at that moment and a later assignment does not reach it.
        /// </summary>
        public DialogWindow DialogWindow;

        private string _defaultTab;
        /// <summary>
        /// Holds the tab item seen by the last handled SelectionChanged, so that a repeated event
        /// for the same item can be ignored.
        /// </summary>
        private object _currentTab = null;

        public SettingUserControl()
        {
            InitializeComponent();

            this.Loaded += SettingUserControl_Loaded;
        }

        public SettingUserControl(string tab)
        {
            _defaultTab = tab;

            InitializeComponent();

            this.Loaded += SettingUserControl_Loaded;
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example after the control is removed and added
        /// again, and each time a fresh view model replaces the DataContext.
        /// </summary>
        private void SettingUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var settingViewModel = new SettingViewModel();
            settingViewModel.Dialog = this.DialogWindow;    
            this.DataContext = settingViewModel;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// The early return compares against _currentTab, so the connection list reloads only when
        /// the selected tab really changes, not on every event that reports the same item.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl.SelectedItem == this._currentTab)
            {
                //Bug of the TabControl clicking event
                return;
            }

            this._currentTab = tabControl.SelectedItem;
            // Only the tab whose Name is changeConnectionTab triggers LoadConnectionList, and the
            // null check covers the case where nothing is selected.
            if (tabControl.SelectedItem != null 
                && (tabControl.SelectedItem as TabItem).Name == "changeConnectionTab")
            {
                (this.DataContext as SettingViewModel)?.LoadConnectionList();
            }
        }

        /// <summary>
        /// The destination connection is tested first, so a model with both connections set is
        /// handled as a MongoDB destination change. Nothing is written unless the modal window
        /// reports IsSave.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var model = ((Button)sender).Tag as ChangeConnectionModel;
            if (model == null)
            {
                return;
            }

            if (model.DestConnection != null)
            {
                var windowConn = new SettingDestServerWindow(model);
                windowConn.ShowDialog();
                if (windowConn.IsSave)
                {
                    this.ChangeConnection(model);
                }
            }
            else if (model.SrcConnection != null)
            {
                var windowConn = new SettingSourceServerWindow(model);
                windowConn.ShowDialog();
                if (windowConn.IsSave)
                {
                    this.ChangeConnection(model);
                }
            }
        }

        /// <summary>
        /// Applies the saved connection to every query row the user selected, looking each one up
        /// by its Value id in Global.LayoutViewModel. Rows that are unchecked or not found are
        /// skipped. For example, with three rows where one is unchecked and one id is missing, only
        /// one query is copied and saved, but the success message is shown however many queries
        /// were updated.
        /// </summary>
        private void ChangeConnection(ChangeConnectionModel model)
        {
            foreach (var queryItem in model.QueryList)
            {
                if (!queryItem.EnableOperationSelect)
                {
                    //If operation is not selected, we dot update to this query
                    continue;
                }

                var query = Global.LayoutViewModel.FindQueryById(queryItem.Value);
                if (query == null)
                {
                    //Query not found...
                    continue;
                }

                if (model.SrcConnection != null)
                {
                    //Update SQL connection
                    query.SQLConnectionInfo.CopyFromForChangeMultiConnection(model.SrcConnection);
                    // Both backup fields are refreshed from the current values whichever side was
                    // changed, so they always match the connection just saved. TriggerUpdate then
                    // runs before the query is saved.
                    query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                    query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    query.TriggerUpdate();
                    AppSetting.Instance.SaveSetting(query);
                }
                else if (model.DestConnection != null)
                {
                    //Update MongoDB connection
                    query.MongoDBConnectionInfo.CopyFromForChangeMultiConnection(model.DestConnection);
                    query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                    query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    query.TriggerUpdate();
                    AppSetting.Instance.SaveSetting(query);
                }
            }

            MessageBox.Show("Update connection successful!");
        }

        /// <summary>
        /// PreviewKeyDown runs before the key reaches the text box. On Enter the search uses the
        /// typed text, trimmed and lower-cased.
        /// </summary>
        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //if we click Enter then search global function by string in search text box
            if (e.Key == Key.Return)
            {
                var searchStr = this.searchGlobalFunTxt.Text.Trim().ToLower();
                (this.DataContext as SettingViewModel).SearchGlobalFunction(searchStr);
                return;
            }

            // Text does not yet include the key being pressed. When Backspace removes the last
            // character, Text still holds it, so the empty-string reset fires on the next key
            // pressed while the box is already empty.
            if (this.searchGlobalFunTxt.Text.Trim().Length == 0)
            {
                //Clear search string if empty search string
                (this.DataContext as SettingViewModel).SearchGlobalFunction("");
            }
        }

        private void ButtonEdit_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is not a GlobalFunctionModel are ignored. Otherwise the view model
            // handles opening the edit.
            var model = ((Button)sender).Tag as GlobalFunctionModel;
            if (model == null)
            {
                return;
            }

            (this.DataContext as SettingViewModel).HandleEditGlobalFunction(model);
        }

        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            // The question is YesNo, and only Yes calls HandleDeleteGlobalFunction.
            var model = ((Button)sender).Tag as GlobalFunctionModel;
            if (model == null)
            {
                return;
            }

            //Show confirm message box
            if (MessageBox.Show($"Are you sure you want to delete global function \"{model.Name}\"?", "Message"
                ,MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                //Remove from binding context
                (this.DataContext as SettingViewModel).HandleDeleteGlobalFunction(model);
            }
        }

        private void ButtonViewQueryUsing_Click(object sender, RoutedEventArgs e)
        {
            // Passes the function to the view model so it can look up the queries that use it.
            var model = ((Button)sender).Tag as GlobalFunctionModel;
            if (model == null)
            {
                return;
            }

            //Trigger to search the queries using current global function
            (this.DataContext as SettingViewModel).HandleViewGlobalFunction(model);
        }

        /// <summary>
        /// This handler and the three after it share one dispatch rule. A User in Tag is checked
        /// before an ApiKey, and the early return ensures only one Update call is made per event.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUser(user);
                return;
            }

            var apiKey = (sender as Control)?.Tag as ApiKey; 
            if (apiKey != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateApiKey(apiKey);
            }
        }
        /// <summary>
        /// Checked and Unchecked both call the same update with the row object, so either state
        /// change saves the whole row.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUser(user);
                return;
            }

            var apiKey = (sender as Control)?.Tag as ApiKey;
            if (apiKey != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateApiKey(apiKey);
            }
        }
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUser(user);
                return;
            }

            var apiKey = (sender as Control)?.Tag as ApiKey;
            if (apiKey != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateApiKey(apiKey);
            }
        }
        /// <summary>
        /// Runs on LostFocus, so a text edit is saved once when focus leaves the box rather than on
        /// each keystroke.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUser(user);
                return;
            }

            var apiKey = (sender as Control)?.Tag as ApiKey;
            if (apiKey != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateApiKey(apiKey);
            }
        }
        /// <summary>
        /// The PasswordBox has no binding, so its password is copied into the User in its Tag; a
        /// blank box keeps the saved password.
        /// </summary>
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null)
            {
                if ((sender as PasswordBox).Password != "") user.Password = (sender as PasswordBox).Password;
                (this.DataContext as SettingViewModel)?.UpdateUser(user);
            }
        }
        /// <summary>
        /// Rows whose Id is still Guid.Empty are never deleted here. The dialog offers Yes, No and
        /// Cancel, and only Yes deletes. The row is removed from the Users collection first and
        /// then passed to DeleteUser.
        /// </summary>
        private void DeleteRowUser_Click(object sender, RoutedEventArgs e)
        {
            var user = (sender as Control)?.Tag as User;
            if (user != null && user.Id != System.Guid.Empty)
            {
                if (MessageBox.Show($"Are you sure you want to delete {user.Username}?", 
                    "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SettingViewModel model = (this.DataContext as SettingViewModel);
                    model?.Users.Remove(user);
                    model.DeleteUser(user);
                }
            }
        }
        /// <summary>
        /// Same rule as a user row: unsaved rows (Id is Guid.Empty) are left, and only Yes deletes.
        /// </summary>
        private void DeleteRowApiKey_Click(object sender, RoutedEventArgs e)
        {
            var apiKey = (sender as Control)?.Tag as ApiKey;
            if (apiKey != null && apiKey.Id != System.Guid.Empty)
            {
                if (MessageBox.Show("Are you sure you want to delete this api key?",
                    "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SettingViewModel model = (this.DataContext as SettingViewModel);
                    // The row is removed from the bound ApiKeys collection before DeleteApiKey is
                    // called, so it leaves the grid at once.
                    model?.ApiKeys.Remove(apiKey);
                    model?.DeleteApiKey(apiKey);
                }
            }
        }
        /// <summary>
        /// Both LostFocus handlers for group text fields save the whole UserGroup from Tag through
        /// UpdateUserGroup.
        /// </summary>
        private void TextBox_LostFocus_1(object sender, RoutedEventArgs e)
        {
            var userGroup = (sender as Control)?.Tag as UserGroup;
            if (userGroup != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUserGroup(userGroup);
            }
        }
        private void TextBox_LostFocus_2(object sender, RoutedEventArgs e)
        {
            var userGroup = (sender as Control)?.Tag as UserGroup;
            if (userGroup != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUserGroup(userGroup);
            }
        }
        /// <summary>
        /// Checking or unchecking a group box saves the group the same way a text edit does.
        /// </summary>
        private void CheckBox_Checked_1(object sender, RoutedEventArgs e)
        {
            var userGroup = (sender as Control)?.Tag as UserGroup;
            if (userGroup != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUserGroup(userGroup);
            }
        }
        private void CheckBox_Unchecked_1(object sender, RoutedEventArgs e)
        {
            var userGroup = (sender as Control)?.Tag as UserGroup;
            if (userGroup != null)
            {
                (this.DataContext as SettingViewModel)?.UpdateUserGroup(userGroup);
            }
        }
        /// <summary>
        /// Deletes a group under the same rules as a user row. Unsaved groups (Id is Guid.Empty)
        /// are skipped, only Yes deletes, and the group leaves UserGroups before DeleteUserGroup is
        /// called.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var userGroup = (sender as Control)?.Tag as UserGroup;
            if (userGroup != null && userGroup.Id != System.Guid.Empty)
            {
                if (MessageBox.Show($"Are you sure you want to delete {userGroup.Name}?",
                    "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SettingViewModel model = (this.DataContext as SettingViewModel);
                    model?.UserGroups.Remove(userGroup);
                    model.DeleteUserGroup(userGroup);
                }
            }
        }
    }
}
