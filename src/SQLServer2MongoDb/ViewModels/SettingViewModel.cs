/*
 * Backs a settings dialog that edits a JSON-cloned working copy of the application settings and
 * writes it back to the shared GeneralSetting instance. SQL Server, Oracle and MySQL each have a
 * list of saved connections plus one set of flat fields on the working copy that acts as the edit
 * buffer. Changing a selected index writes the flat fields into the previously selected list entry
 * and loads the newly selected entry into them. User groups, users, API keys and global functions
 * are shown as cloned rows, and each add, edit or delete changes the working copy and saves it at
 * once through SaveSettingProc. Saving also starts, restarts or stops the HTTP API server and
 * updates run-at-startup and supervision when those values changed. LoadConnectionList separately
 * groups the open query tabs by their source and destination connections.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.Base;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Windows;
using ObdeNix.Report.Models;
using ObdeNix.Report.Services;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.WebServer;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using DragEventArgs = System.Windows.DragEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace SQLServer2MongoDb.ViewModels
{
    //Viewmodel design pattern
    public class SettingViewModel : BaseViewModel, IDialogContent
    {
        #region Field

        /// <summary>
        /// Working copy of the settings; edits land here and reach GeneralSetting only when
        /// SaveSettingProc copies it back.
        /// </summary>
        private SettingModel _setting;
        /// <summary>
        /// Per-engine test state: the error text from the last connection test, a busy flag while a
        /// test runs, and whether the last test succeeded.
        /// </summary>
        private string _sqlErrorMessage = "";
        private Action _onCloseClick;
        private Action _onYesClick;
        private bool _isTestConnectSQL;
        private bool _isConnectedSQL;
        private string _oracleErrorMessage = "";
        private bool _isTestConnectOracle;
        private bool _isConnectedOracle;
        private string _mySQLErrorMessage = "";
        private bool _isTestConnectMySQL;
        private bool _isConnectedMySQL; 
        /// <summary>
        /// Positions in the matching name lists, which stay index-aligned with Setting.SqlServers,
        /// Setting.OracleServers and Setting.MySQLServers.
        /// </summary>
        private int _selectedSqlServerConnectionIndex;
        private int _selectedOracleServerConnectionIndex;
        private int _selectedMySQLConnectionIndex;
        private ObservableCollection<string> _sqlServerNameList = new ObservableCollection<string>();
        private ObservableCollection<string> _oracleServerNameList = new ObservableCollection<string>();
        /// <summary>
        /// Grouped source and destination connections, rebuilt by LoadConnectionList.
        /// </summary>
        private ObservableCollection<ChangeConnectionModel> _connectionList = new ObservableCollection<ChangeConnectionModel>();
        private ObservableCollection<string> _mySqlNameList = new ObservableCollection<string>();
        /// <summary>
        /// Loaded rows are clones of the Setting entries, so editing a row leaves the stored entry
        /// unchanged until the matching Update method copies it across.
        /// </summary>
        private ObservableCollection<GlobalFunctionModel> _globalFunctionList = new ObservableCollection<GlobalFunctionModel>();
        private ObservableCollection<UserGroup> _userGroups = new ObservableCollection<UserGroup>();
        private ObservableCollection<User> _users = new ObservableCollection<User>();
        private ObservableCollection<ApiKey> _apiKeys = new ObservableCollection<ApiKey>();
        /// <summary>
        /// Last search text applied to the global function list; empty means no filter, and
        /// starting empty lets ReloadGlobalFunction read its length directly.
        /// </summary>
        private string _lastSearchGlobalFunctionKey = "";

        /// <summary>
        /// Owner window handed to the child windows and used to size them; JsonIgnore keeps
        /// Json.NET from serializing it.
        /// </summary>
        [JsonIgnore]
        public SQLServer2MongoDb.Windows.DialogWindow Dialog;
        #endregion
        /// <summary>
        /// Fills every list from the working copy and then wires the commands. Setting each
        /// selected index runs the connection swap, which reads Setting and its server list, so
        /// Setting must be assigned first.
        /// </summary>
        public SettingViewModel()
        {
            // Serializing and then deserializing gives an independent copy, so unsaved edits in
            // this dialog never reach GeneralSetting.Instance.SettingData.
            Setting = JsonConvert.DeserializeObject<SettingModel>(JsonConvert.SerializeObject(GeneralSetting.Instance.SettingData));
            foreach (var item in Setting.SqlServers)
            {
                this.SqlServerNameList.Add(item.SqlServerConnectionName);
            }
            // The field already holds 0, so the setter passes old 0 and new 0: with at least one
            // saved connection the flat SQL fields are written into entry 0 and read back
            // unchanged; with none, nothing happens.
            this.SelectedSqlServerConnectionIndex = 0;

            foreach (var item in Setting.OracleServers)
            {
                this.OracleServerNameList.Add(item.OracleServerConnectionName);
            }
            // Same swap as for SQL Server, applied to the Oracle list.
            this.SelectedOracleServerConnectionIndex = 0;

            foreach (var item in Setting.MySQLServers)
            {
                this.MySqlNameList.Add(item.MySQLConnectionName);
            }
            // Same swap again, applied to the MySQL list.
            this.SelectedMySQLConnectionIndex = 0;


            foreach (var item in Setting.GlobalFunctions)
            {
                // Clones keep the displayed rows separate from Setting.GlobalFunctions.
                GlobalFunctionList.Add(item.Clone());
            }

            foreach (var item in Setting.UserGroups)
            {
                UserGroups.Add(item.Clone());
            }
            // The trailing blank group is the row the user fills in to add a group;
            // UpdateUserGroup appends another blank row once it is stored.
            UserGroups.Add(new UserGroup());

            foreach (var item in Setting.Users)
            {
                Users.Add(item.Clone());
            }
            // Trailing blank row for adding a user, replaced by a new blank row when UpdateUser
            // stores it.
            Users.Add(new User());

            foreach (var item in Setting.ApiKeys)
            {
                ApiKeys.Add(item.Clone());
            }
            // Trailing blank row for adding an API key, handled the same way by UpdateApiKey.
            ApiKeys.Add(new ApiKey());

            this.OnSave = new MyICommand(HandleSave);
            this.OnClose = new MyICommand(HandleClose);
            this.TestSQLConnect = new MyICommand(HandleTestSQLConnect);
            this.TestOracelConnect = new MyICommand(HandleTestOracleConnect);
            this.TestMySQLConnect = new MyICommand(HandleTestMySQLConnect);
            this.ChooseMongoDbBinPath = new MyICommand(HandleChooseMongoDbBinPath);
            this.OnCreateNewSQLServerConnectionName = new MyICommand(HandleCreateNewSQLServerConnectionName);
            this.OnCreateNewOracleServerConnectionName = new MyICommand(HandleCreateNewOracleServerConnectionName);
            this.OnCreateNewMySQLConnectionName = new MyICommand(HandleCreateNewMySQLConnectionName);
            this.OnAddNewGlobalFunction = new MyICommand(HandleAddNewGlobalFunction);
        }
        /// <summary>
        /// Rows missing Code or Name are ignored. A row whose Id matches a stored group updates
        /// that group in place; any other row gets a fresh Id and the row object itself is added to
        /// Setting, then a new blank row is appended for the next entry. Either way the settings
        /// are saved at once.
        /// </summary>
        public  void UpdateUserGroup(ObdeNix.Report.Models.UserGroup g)
        {
            if(string.IsNullOrWhiteSpace(g.Code) || string.IsNullOrWhiteSpace(g.Name))
            {
                return;
            }

            var d = Setting.UserGroups.Find(x => x.Id == g.Id); // update local setting

            if (d != null)
            {
                d.CopyFrom(g);
                SaveSettingProc();
            }
            else
            {
                // With the new Id stored, a second call with the same row finds it and takes the
                // update path instead of adding a duplicate.
                g.Id = Guid.NewGuid();
                Setting.UserGroups.Add(g);
                SaveSettingProc();
                this.UserGroups.Add(new UserGroup());
            }
        }

       
        /// <summary>
        /// Removes the stored group with the same Id and saves; an unknown Id does nothing. The
        /// displayed row is not removed by this method.
        /// </summary>
        public void DeleteUserGroup(ObdeNix.Report.Models.UserGroup g)
        {
            var d = Setting.UserGroups.Find(x => x.Id == g.Id); // update local setting
            if (d != null)
            {
                Setting.UserGroups.Remove(d);
                SaveSettingProc();
            }
        }

        /// <summary>
        /// Same flow as UpdateUserGroup; a user row needs a user name, a password and a group
        /// before anything is stored.
        /// </summary>
        public void UpdateUser(ObdeNix.Report.Models.User g)
        {
            if (string.IsNullOrWhiteSpace(g.Username) || string.IsNullOrWhiteSpace(g.Password) || !g.GroupId.HasValue)
            {
                return;
            }

            var d = Setting.Users.Find(x => x.Id == g.Id); // update local setting
            if (d != null)
            {
                d.CopyFrom(g);
                SaveSettingProc();
            }
            else
            {
                //NEW
                g.Id = Guid.NewGuid();
                Setting.Users.Add(g);
                SaveSettingProc();
                this.Users.Add(new User());
            }
        }

        /// <summary>
        /// Removes the stored user with the same Id and saves; does nothing when no stored user
        /// matches.
        /// </summary>
        public void DeleteUser(ObdeNix.Report.Models.User g)
        {
            var d = Setting.Users.Find(x => x.Id == g.Id); // update local setting
            if (d != null)
            {
                Setting.Users.Remove(d);
                SaveSettingProc();
            }
        }

        /// <summary>
        /// API key rows must pass IsValid. Existing keys are updated through CopyFrom; a new key
        /// also gets a generated token and a creation time from the local clock before it is stored
        /// and a blank row appended.
        /// </summary>
        public void UpdateApiKey(ObdeNix.Report.Models.ApiKey g)
        {
            if (!g.IsValid())
            {
                return;
            }

            var d = Setting.ApiKeys.Find(x => x.Id == g.Id); // update local setting
            if (d != null)
            {
                d.CopyFrom(g);
                SaveSettingProc();
            }
            else
            {
                g.Id = Guid.NewGuid();
                // The token is generated only on this first-store path, from 32 random bytes by
                // default.
                g.Token = NewBase64Url();
                g.CreatedTime = DateTime.Now;
                Setting.ApiKeys.Add(g);
                SaveSettingProc();
                this.ApiKeys.Add(new ApiKey());
            }
        }

        /// <summary>
        /// Removes the stored key with the same Id and saves; an unknown Id does nothing.
        /// </summary>
        public void DeleteApiKey(ObdeNix.Report.Models.ApiKey g)
        {
            var d = Setting.ApiKeys.Find(x => x.Id == g.Id); // update local setting
            if (d != null)
            {
                Setting.ApiKeys.Remove(d);
                SaveSettingProc();
            }
        }

        /// <summary>
        /// Returns numBytes of cryptographic random data as base64url without padding: '+' and '/'
        /// become '-' and '_' and trailing '=' is trimmed. With the default 32 bytes, base64 gives
        /// 44 characters ending in one '=', so the result is 43 characters. Zero or negative sizes
        /// throw.
        /// </summary>
        public static string NewBase64Url(int numBytes = 32)
        {
            if (numBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(numBytes));

            var bytes = new byte[numBytes];
            // The provider fills the whole buffer with cryptographically strong bytes and is
            // disposed right after.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes)
               .Replace('+', '-')
               .Replace('/', '_')
               .TrimEnd('=');
        }

        /// <summary>
        /// Reduces each open query tab's source and destination connection to a display text and
        /// groups tabs that share server type, text and side into one entry listing their queries.
        /// Connections whose text is null are left out, so a tab with incomplete connection fields
        /// contributes nothing for that side.
        /// </summary>
        public void LoadConnectionList()
        {
            var ConnectionTemptList = new List<ChangeConnectionModel>();
            foreach (var query in Global.LayoutViewModel.QueryTabs)
            {
                //1. check source
                if (query.SQLConnectionInfo != null)
                {
                    var connectionDetail = GetConnectionDetail(query.SQLConnectionInfo);
                    if (connectionDetail != null)
                    {
                        // The key includes the side, so one server used both as source and as
                        // destination yields two entries.
                        var src = ConnectionTemptList.Find(x => x.TypeVal == query.SQLConnectionInfo.ServerType && x.Detail == connectionDetail && x.Location == "Source Server");
                        if (src == null)
                        {
                            src = new ChangeConnectionModel { Detail = connectionDetail, TypeVal = query.SQLConnectionInfo.ServerType, Location = "Source Server" };
                            // Only the first tab seen for a group supplies the cloned connection;
                            // later tabs with the same key only add their query.
                            src.SrcConnection = query.SQLConnectionInfo.DeepClone();
                            ConnectionTemptList.Add(src);
                        }
                        // Every tab in the group adds its query, so a connection shared by three
                        // tabs lists three queries.
                        src.QueryList.Add(new OperationComboboxItemList<Guid>(query.Query.DisplayName, query.Query.Id, true));
                    }
                }

                //1 check dest
                if (query.MongoDBConnectionInfo != null)
                {
                    string connectionDetail = GetConnectionDetail(query.MongoDBConnectionInfo);
                    if (connectionDetail != null)
                    {
                        var dest = ConnectionTemptList.Find(x => x.TypeVal == query.MongoDBConnectionInfo.ServerType && x.Detail == connectionDetail && x.Location == "Dest Server");
                        if (dest == null)
                        {
                            dest = new ChangeConnectionModel { Detail = connectionDetail, TypeVal = query.MongoDBConnectionInfo.ServerType, Location = "Dest Server" };
                            dest.DestConnection = query.MongoDBConnectionInfo.DeepClone();
                            ConnectionTemptList.Add(dest);
                        }
                        dest.QueryList.Add(new OperationComboboxItemList<Guid>(query.Query.DisplayName, query.Query.Id, true));
                    }
                }
            }
            // Descending by Location puts "Source Server" before "Dest Server" because 'S' sorts
            // after 'D'; within a side, entries go by ascending server type value.
            ConnectionTemptList = ConnectionTemptList.OrderByDescending(x => x.Location).ThenBy(x => x.TypeVal).ToList();
            // A new collection is assigned so the setter raises PropertyChanged for the bound
            // view.
            ConnectionList = new ObservableCollection<ChangeConnectionModel>();
            foreach (var item in ConnectionTemptList)
            {
                ConnectionList.Add(item);
            }
        }

        /// <summary>
        /// Returns null when the fields a type needs are empty or the type has no case. API needs
        /// ServerName; SQL Server, MySQL and MongoDB need ServerName and DatabaseName; Oracle also
        /// needs ServiceName; CSV and Excel need only DatabaseName, shown as the file. Example: SQL
        /// Server with "srv" and "db" gives "SQL Server: srv - Database Name: db".
        /// </summary>
        private string GetConnectionDetail(SQLConnectionModelUI sqlConnection)
        {
            switch (sqlConnection.ServerType)
            {
                case (int)ServerTypeEnum.API:
                    if (string.IsNullOrEmpty(sqlConnection.ServerName))
                    {
                        return null;
                    }
                    return "Address: " + sqlConnection.ServerName;
                case (int)ServerTypeEnum.SQLServer:
                    if (string.IsNullOrEmpty(sqlConnection.ServerName) || string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    return "SQL Server: " + sqlConnection.ServerName + " - Database Name: " + sqlConnection.DatabaseName;
                case (int)ServerTypeEnum.MySQL:
                    if (string.IsNullOrEmpty(sqlConnection.ServerName) || string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    return "My SQL: " + sqlConnection.ServerName + " - Database Name: " + sqlConnection.DatabaseName;
                case (int)ServerTypeEnum.Oracle:
                    if (string.IsNullOrEmpty(sqlConnection.ServerName) || string.IsNullOrEmpty(sqlConnection.DatabaseName) || string.IsNullOrEmpty(sqlConnection.ServiceName))
                    {
                        return null;
                    }
                    return "Oracle Server: " + sqlConnection.ServerName + " - Database Name: " + sqlConnection.DatabaseName + " - Service Name: " + sqlConnection.ServiceName;
                case (int)ServerTypeEnum.MongoDB:
                    if (string.IsNullOrEmpty(sqlConnection.ServerName) || string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    // For MongoDB sources the DatabaseName value is labelled as the collection
                    // name.
                    return "MongoDB Server: " + sqlConnection.ServerName + " - Collection Name: " + sqlConnection.DatabaseName;
                case (int)ServerTypeEnum.CSV:
                case (int)ServerTypeEnum.Excel:
                    if (string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    return "File: " + sqlConnection.DatabaseName;
                default: return null;
            }
        }
        /// <summary>
        /// Destination counterpart: only SQL Server and MongoDB have cases, both requiring
        /// ConnectionString and DatabaseName, so the whole connection string becomes part of the
        /// text and of the grouping key.
        /// </summary>
        private string GetConnectionDetail(MongoDBConnectionModelUI sqlConnection)
        {
            switch (sqlConnection.ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    if (string.IsNullOrEmpty(sqlConnection.ConnectionString) || string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    return "SQL Server: " + sqlConnection.ConnectionString + " - Database Name: " + sqlConnection.DatabaseName;
                case (int)ServerTypeEnum.MongoDB:
                    if (string.IsNullOrEmpty(sqlConnection.ConnectionString) || string.IsNullOrEmpty(sqlConnection.DatabaseName))
                    {
                        return null;
                    }
                    return "Mongo Server: " + sqlConnection.ConnectionString + " - Database Name: " + sqlConnection.DatabaseName;
                default: return null;
            }
        }

        /// <summary>
        /// Run-at-startup is changed through the ObdeNix.Command helper, started elevated with no
        /// window. If that exe is missing from the app folder, the change is not applied and no
        /// error is shown.
        /// </summary>
        private void SetStartup(bool isStartup)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var supervisorPath = Path.Combine(root, "ObdeNix.Command.exe");
            if (!File.Exists(supervisorPath))
            {
                return;
            }

            var targetAppName = ObdeNix.Common.Helpers.ProcessHelper.GetCurrentProcessName();
            var targetAppPath = Path.Combine(root, AppDomain.CurrentDomain.FriendlyName);

            // p3 carries the requested state as 1 or 0; the name and path are quoted so spaces in
            // them survive argument splitting.
            var runArg = $"--type 2 -p1 \"{targetAppName}\" -p2 \"{targetAppPath}\" -p3 {(isStartup ? 1 : 0)}";
            ObdeNix.Common.Helpers.ProcessHelper.StartProcess("ObdeNix.Command", root, runArg, runAsAdmin: true, forceStopIfRunningOrRunningAsAdmin: true, noWindow: true);
        }

        /// <summary>
        /// Commits the working copy. The old API server flag and port, and whether startup and
        /// supervision differ, are read before the live settings are replaced, since afterwards
        /// both sides match. Then the flat connection fields are flushed, the copy goes over the
        /// live settings and is saved, and the side effects run.
        /// </summary>
        private void SaveSettingProc()
        {
            // Holds the previous RunApiServer value, not a difference; the branches below compare
            // it with the new value.
            var isChangedApiServer = GeneralSetting.Instance.SettingData.RunApiServer;
            var oldPort = GeneralSetting.Instance.SettingData.ApiServerPort;
            var isChangedStartup = GeneralSetting.Instance.SettingData.RunWhenStartup != Setting.RunWhenStartup;
            var isChangedSupervision = GeneralSetting.Instance.SettingData.UseSupervision != Setting.UseSupervision;

            // Passing the current index as old writes the flat fields into the selected entry; new
            // index 0 then reloads the flat fields from entry 0, while the selected index
            // properties keep their values. With an empty list nothing is written.
            HandleSqlServerConnectionChanged(SelectedSqlServerConnectionIndex, 0);
            HandleOracleServerConnectionChanged(SelectedOracleServerConnectionIndex, 0);
            HandleMySQLConnectionChanged(SelectedMySQLConnectionIndex, 0);

            // These two values come from the live settings, so whatever the working copy holds for
            // them is not saved.
            Setting.AppId = GeneralSetting.Instance.SettingData.AppId;
            Setting.IsSendInfoToServer = GeneralSetting.Instance.SettingData.IsSendInfoToServer;
            // Another JSON round trip, so later edits in this dialog do not reach the saved
            // settings object.
            GeneralSetting.Instance.SettingData = JsonConvert.DeserializeObject<SettingModel>(JsonConvert.SerializeObject(Setting));
            GeneralSetting.Instance.Save();

            // Off before and on now starts the server; on both times restarts it only when the
            // port changed; on before and off now stops it; off both times does nothing. Example:
            // on at 8080 and now on at 9090 stops and starts it on 9090.
            if (GeneralSetting.Instance.SettingData.RunApiServer && !isChangedApiServer)
            {
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
            else if (GeneralSetting.Instance.SettingData.RunApiServer && isChangedApiServer && GeneralSetting.Instance.SettingData.ApiServerPort != oldPort)
            {
                MyHttpServer.Instance.Stop();
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
            else if (isChangedApiServer && !GeneralSetting.Instance.SettingData.RunApiServer)
            {
                MyHttpServer.Instance.Stop();
            }

            // Startup and supervision are only touched when their value changed, so the elevated
            // helper does not run on every save.
            if (isChangedStartup)
                SetStartup(Setting.RunWhenStartup);

            if (isChangedSupervision)
                SupervisionManager.Instance.Update(Setting.UseSupervision);
        }
        #region private method

        #region OnClick
        /// <summary>
        /// Saves, then closes through the host's close callback.
        /// </summary>
        void HandleSave()
        {
            SaveSettingProc();
            HandleClose();
        }

        void HandleClose()
        {
            // OnCloseClick must be set by the host before this runs; invoking it while null
            // throws.
            OnCloseClick.Invoke();
        }

        /// <summary>
        /// Tests the SQL Server connection from the working copy, so unsaved edits are what gets
        /// tested. A null result means success; any other string, or an exception's message,
        /// becomes SQLErrorMessage. The finally block clears the busy flag on every path.
        /// </summary>
        async void HandleTestSQLConnect()
        {
            try
            {
                // Success and error are reset first so a result from an earlier test is not shown
                // while this one runs.
                IsTestConnectSQL = true;
                IsConnectedSQL = false;
                SQLErrorMessage = string.Empty;

                string errorMessage = await SQLServerHelper.TestConnection(Setting);

                if (errorMessage == null)
                {
                    IsConnectedSQL = true;
                }
                else
                {
                    SQLErrorMessage = errorMessage;
                }
            }
            catch (Exception ex)
            {
                SQLErrorMessage = ex.Message;
            }
            finally
            {
                IsTestConnectSQL = false;
            }
        }

        /// <summary>
        /// Same flow as the SQL Server test, using the Oracle flags and message.
        /// </summary>
        async void HandleTestOracleConnect()
        {
            try
            {
                IsTestConnectOracle = true;
                IsConnectedOracle = false;
                OracleErrorMessage = string.Empty;

                string errorMessage = await OracleServerHelper.TestConnection(Setting);

                if (errorMessage == null)
                {
                    IsConnectedOracle = true;
                }
                else
                {
                    OracleErrorMessage = errorMessage;
                }
            }
            catch (Exception ex)
            {
                OracleErrorMessage = ex.Message;
            }
            finally
            {
                IsTestConnectOracle = false;
            }
        }

        /// <summary>
        /// Same flow as the SQL Server test, using the MySQL flags and message.
        /// </summary>
        async void HandleTestMySQLConnect()
        {
            try
            {
                IsTestConnectMySQL = true;
                IsConnectedMySQL = false;
                MySQLErrorMessage = string.Empty;

                string errorMessage = await MySQLHelper.TestConnection(Setting);

                if (errorMessage == null)
                {
                    IsConnectedMySQL = true;
                }
                else
                {
                    MySQLErrorMessage = errorMessage;
                }
            }
            catch (Exception ex)
            {
                MySQLErrorMessage = ex.Message;
            }
            finally
            {
                IsTestConnectMySQL = false;
            }
        }

        /// <summary>
        /// The picker opens at the usual MongoDB server install folder; the path reaches the
        /// working copy only when the user confirms with OK.
        /// </summary>
        void HandleChooseMongoDbBinPath()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = @"C:\Program Files\MongoDB\Server";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Setting.MongoDbBinPath = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Adds a placeholder to both the name list and Setting.SqlServers, keeping them
        /// index-aligned, then selects it; the index setter stores the current flat fields in the
        /// previously selected entry and loads the blank one.
        /// </summary>
        void HandleCreateNewSQLServerConnectionName()
        {
            this.SqlServerNameList.Add("Connection Name");
            Setting.SqlServers.Add(new SQLServerSettingInfoModel()
            {
                SqlServerConnectionName = "Connection Name"
            });
            this.SelectedSqlServerConnectionIndex = SqlServerNameList.Count - 1;
        }

        /// <summary>
        /// A new index outside the list stops everything, so even the old entry's edits stay only
        /// in the flat fields. A valid old index receives the flat fields; the new entry's values
        /// are then copied into them. Example: moving from 0 to 1 stores the edited values in entry
        /// 0 and shows entry 1.
        /// </summary>
        void HandleSqlServerConnectionChanged(int oldSelectedSqlServerConnectionIndex, int newSelectedSqlServerConnectionIndex)
        {
            if (newSelectedSqlServerConnectionIndex < 0 || newSelectedSqlServerConnectionIndex >= Setting.SqlServers.Count)
            {
                return;
            }
            if (oldSelectedSqlServerConnectionIndex >= 0 && oldSelectedSqlServerConnectionIndex < Setting.SqlServers.Count)
            {
                var oldConnection = Setting.SqlServers[oldSelectedSqlServerConnectionIndex];
                oldConnection.SqlServerConnectionName = Setting.SqlServerConnectionName;
                oldConnection.SQLServerName = Setting.SQLServerName;
                oldConnection.SQLDatabaseName = Setting.SQLDatabaseName;
                oldConnection.SQLAuthentication = Setting.SQLAuthentication;
                oldConnection.EnableAccount = Setting.EnableAccount;
                oldConnection.SQLUserName = Setting.SQLUserName;
                oldConnection.SQLPassWord = Setting.SQLPassWord;
            }
            var newConnection = Setting.SqlServers[newSelectedSqlServerConnectionIndex];
            Setting.SqlServerConnectionName = newConnection.SqlServerConnectionName;
            Setting.SQLServerName = newConnection.SQLServerName;
            Setting.SQLDatabaseName = newConnection.SQLDatabaseName;
            Setting.SQLAuthentication = newConnection.SQLAuthentication;
            Setting.EnableAccount = newConnection.EnableAccount;
            Setting.SQLUserName = newConnection.SQLUserName;
            Setting.SQLPassWord = newConnection.SQLPassWord;
        }

        /// <summary>
        /// Oracle counterpart of HandleCreateNewSQLServerConnectionName, with the same index
        /// alignment.
        /// </summary>
        void HandleCreateNewOracleServerConnectionName()
        {
            this.OracleServerNameList.Add("Connection Name");
            Setting.OracleServers.Add(new OracleServerSettingInfoModel()
            {
                OracleServerConnectionName = "Connection Name"
            });
            this.SelectedOracleServerConnectionIndex = OracleServerNameList.Count - 1;
        }

        /// <summary>
        /// MySQL counterpart of HandleCreateNewSQLServerConnectionName, with the same index
        /// alignment.
        /// </summary>
        void HandleCreateNewMySQLConnectionName()
        {
            this.MySqlNameList.Add("Connection Name");
            Setting.MySQLServers.Add(new MySQLSettingInfoModel()
            {
                MySQLConnectionName = "Connection Name"
            });
            this.SelectedMySQLConnectionIndex = MySqlNameList.Count - 1;
        }

        /// <summary>
        /// Same swap as HandleSqlServerConnectionChanged, for Oracle fields including the service
        /// name.
        /// </summary>
        void HandleOracleServerConnectionChanged(int oldSelectedOracleServerConnectionIndex, int newSelectedOracleServerConnectionIndex)
        {
            if (newSelectedOracleServerConnectionIndex < 0 || newSelectedOracleServerConnectionIndex >= Setting.OracleServers.Count)
            {
                return;
            }
            if (oldSelectedOracleServerConnectionIndex >= 0 && oldSelectedOracleServerConnectionIndex < Setting.OracleServers.Count)
            {
                var oldConnection = Setting.OracleServers[oldSelectedOracleServerConnectionIndex];
                oldConnection.OracleServerConnectionName = Setting.OracleServerConnectionName;
                oldConnection.OracleServerAddress = Setting.OracleServerAddress;
                oldConnection.OracleDatabaseName = Setting.OracleDatabaseName;
                oldConnection.OracleServiceName = Setting.OracleServiceName;
                oldConnection.OracleUserName = Setting.OracleUserName;
                oldConnection.OraclePassWord = Setting.OraclePassWord;
            }
            var newConnection = Setting.OracleServers[newSelectedOracleServerConnectionIndex];
            Setting.OracleServerConnectionName = newConnection.OracleServerConnectionName;
            Setting.OracleServerAddress = newConnection.OracleServerAddress;
            Setting.OracleDatabaseName = newConnection.OracleDatabaseName;
            Setting.OracleServiceName = newConnection.OracleServiceName;
            Setting.OracleUserName = newConnection.OracleUserName;
            Setting.OraclePassWord = newConnection.OraclePassWord;
        }

        /// <summary>
        /// Same swap as HandleSqlServerConnectionChanged, for the MySQL fields.
        /// </summary>
        void HandleMySQLConnectionChanged(int oldSelectedMySQLConnectionIndex, int newSelectedMySQLConnectionIndex)
        {
            if (newSelectedMySQLConnectionIndex < 0 || newSelectedMySQLConnectionIndex >= Setting.MySQLServers.Count)
            {
                return;
            }
            if (oldSelectedMySQLConnectionIndex >= 0 && oldSelectedMySQLConnectionIndex < Setting.MySQLServers.Count)
            {
                var oldConnection = Setting.MySQLServers[oldSelectedMySQLConnectionIndex];
                oldConnection.MySQLConnectionName = Setting.MySQLConnectionName;
                oldConnection.MySQLAddress = Setting.MySQLAddress;
                oldConnection.MySQLDatabaseName = Setting.MySQLDatabaseName;
                oldConnection.MySQLUserName = Setting.MySQLUserName;
                oldConnection.MySQLPassWord = Setting.MySQLPassWord;
            }
            var newConnection = Setting.MySQLServers[newSelectedMySQLConnectionIndex];
            Setting.MySQLConnectionName = newConnection.MySQLConnectionName;
            Setting.MySQLAddress = newConnection.MySQLAddress;
            Setting.MySQLDatabaseName = newConnection.MySQLDatabaseName;
            Setting.MySQLUserName = newConnection.MySQLUserName;
            Setting.MySQLPassWord = newConnection.MySQLPassWord;
        }
        /// <summary>
        /// Opens the editor 20 units larger than the dialog. On save a function with a fresh string
        /// Id is built, UpdateFunctions runs on it, and it is checked; only a passing check stores
        /// it, saves, rebuilds the list and closes the editor. A failed check leaves the editor
        /// open.
        /// </summary>
        void HandleAddNewGlobalFunction()
        {
            var window = new GlobalFunctionWindow(this.Dialog)
            {
                Width = this.Dialog.Width + 20,
                Height = this.Dialog.Height + 20,
                OnSave = (name, code, oncClose) =>
                {
                    var globalFunctionModel = new GlobalFunctionModel()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = name,
                        Code = code
                    };
                    globalFunctionModel.UpdateFunctions();
                    if (!IsExistGlobalFunction(true, globalFunctionModel))
                    {
                        Setting.GlobalFunctions.Add(globalFunctionModel);
                        SaveSettingProc();
                        ReloadGlobalFunction();
                        oncClose.Invoke();
                    }
                }
            };
            window.Show();
        }

        /// <summary>
        /// Returns true, after showing a message, when the model must be rejected: no functions,
        /// Functions and DisplayFunctions differing in count, or any of its functions already in a
        /// stored entry. For a new model any match rejects; for an edit a match in the entry with
        /// the same Id is allowed. Example: editing A, which defines Foo, passes for Foo in A but
        /// fails if B has Foo.
        /// </summary>
        bool IsExistGlobalFunction(bool isAddNew, GlobalFunctionModel globalFunctionModel)
        {
            if (globalFunctionModel.Functions.Count == 0)
            {
                MessageBox.Show("Code invalid!");
                return true;
            }
            if (globalFunctionModel.Functions.Count != globalFunctionModel.DisplayFunctions.Count)
            {
                MessageBox.Show("Code invalid!");
                return true;
            }
            foreach (var fu in globalFunctionModel.Functions)
            {
                foreach (var gl in Setting.GlobalFunctions)
                {
                    if (gl.Functions.Contains(fu))
                    {
                        // A new model has a fresh Id, so any hit belongs to another entry.
                        if (isAddNew)
                        {
                            MessageBox.Show("Global function " + fu + " already write in " + gl.Name);
                            return true;
                        };
                        if (gl.Id != globalFunctionModel.Id)
                        {
                            MessageBox.Show("Global function " + fu + " already write in " + gl.Name);
                            return true;
                        };
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unchanged name and code just close the editor. Otherwise a clone carrying the new code
        /// is checked, so the stored entry is untouched when the check fails; on success the stored
        /// entry takes the new name and code, the settings are saved, the list rebuilt and the
        /// editor closed.
        /// </summary>
        public void HandleEditGlobalFunction(GlobalFunctionModel globalFunctionModel)
        {
            var window = new GlobalFunctionWindow(this.Dialog, globalFunctionModel)
            {
                Width = this.Dialog.Width + 20,
                Height = this.Dialog.Height + 20,
                OnSave = (name, code, oncClose) =>
                {
                    // The stored entry is looked up by Id because the passed model is a display
                    // clone.
                    var gId = Setting.GlobalFunctions.Find(x => x.Id == globalFunctionModel.Id);
                    if (gId.Name != name || gId.Code != code)
                    {
                        var isEditCode = gId.Code != code;
                        //update new Functions
                        var newGlobalFunctionModel = gId.Clone();
                        newGlobalFunctionModel.Code = code;
                        newGlobalFunctionModel.UpdateFunctions();
                        // The clone keeps the original Id, so matches inside the entry being
                        // edited are not counted as conflicts.
                        if (!IsExistGlobalFunction(false, newGlobalFunctionModel))
                        {
                            gId.Name = name;
                            gId.Code = code;
                            gId.UpdateFunctions();
                            SaveSettingProc();
                            ReloadGlobalFunction();
                            oncClose.Invoke();

                            //Reset Scripts
                            if (isEditCode)
                            {
                                // Both script engines are reset only when the code changed; a
                                // rename alone leaves them as they are.
                                CSharpScriptEngine2.ResetAll();
                                CSharpScriptEngine.ResetAll();
                            }
                        }
                    }
                    else
                    {
                        oncClose.Invoke();
                    }
                }
            };
            window.Show();
        }

        /// <summary>
        /// Removes the stored function with the same Id, saves and rebuilds the visible list; an
        /// unknown Id does nothing.
        /// </summary>
        public void HandleDeleteGlobalFunction(GlobalFunctionModel globalFunctionModel)
        {
            var gId = Setting.GlobalFunctions.Find(x => x.Id == globalFunctionModel.Id);
            if(gId == null)
            {
                return;
            }
            Setting.GlobalFunctions.Remove(gId);
            SaveSettingProc();
            ReloadGlobalFunction();
        }

        /// <summary>
        /// Opens a window for the given function, sized like the editors; nothing is saved here.
        /// </summary>
        public void HandleViewGlobalFunction(GlobalFunctionModel globalFunctionModel)
        {
            var window = new ViewQueryUsingGlobalFunction(this.Dialog, globalFunctionModel)
            {
                Width = this.Dialog.Width + 20,
                Height = this.Dialog.Height + 20
            };
            window.Show();
        }

        /// <summary>
        /// Rebuilds the visible list from Setting with clones. With a non-empty key an entry is
        /// kept when its lower-cased Name or Code contains the key; with an empty key every entry
        /// is kept.
        /// </summary>
        void ReloadGlobalFunction()
        {
            GlobalFunctionList.Clear();
            var isSearch = _lastSearchGlobalFunctionKey.Length > 0;
            foreach (var item in Setting.GlobalFunctions)
            {
                if (isSearch)
                {
                    if (item.Name.ToLower().Contains(_lastSearchGlobalFunctionKey) || item.Code.ToLower().Contains(_lastSearchGlobalFunctionKey))
                    {
                        GlobalFunctionList.Add(item.Clone());
                        continue;
                    }
                }
                if (!isSearch)
                {
                    GlobalFunctionList.Add(item.Clone());
                }
            }
        }

        /// <summary>
        /// Rebuilds the group rows from Setting; unlike the constructor it appends no blank row for
        /// new entries.
        /// </summary>
        public void ReloadUserGroups()
        {
            UserGroups.Clear();
            foreach (var item in Setting.UserGroups)
            {
                UserGroups.Add(item.Clone());
            }
        }

        /// <summary>
        /// Stores the key and refilters; an unchanged key skips the rebuild.
        /// </summary>
        public void SearchGlobalFunction(string searchKey)
        {
            if (searchKey == _lastSearchGlobalFunctionKey)
            {
                return;
            }
            _lastSearchGlobalFunctionKey = searchKey;
            ReloadGlobalFunction();
        }
        #endregion OnClick

        #endregion

        #region Property
        /// <summary>
        /// Reported to the dialog host as false.
        /// </summary>
        public bool ConfirmWhenClose => false;
        public Action OnCloseClick
        {
            get => _onCloseClick;
            set
            {
                _onCloseClick = value;
            }
        }
        public Action OnYesClick { get => _onYesClick; set => _onYesClick = value; }
        /// <summary>
        /// Raises PropertyChanged so views bound to Setting refresh when the whole copy is
        /// replaced.
        /// </summary>
        public SettingModel Setting
        {
            get => _setting;
            set
            {
                _setting = value;
                OnPropertyChanged(nameof(Setting));
            }
        }
        public bool IsTestConnectSQL
        {
            get => _isTestConnectSQL;
            set
            {
                _isTestConnectSQL = value;
                OnPropertyChanged(nameof(IsTestConnectSQL));
            }
        }
        public bool IsConnectedSQL
        {
            get => _isConnectedSQL;
            set
            {
                _isConnectedSQL = value;
                OnPropertyChanged(nameof(IsConnectedSQL));
            }
        }
        public string SQLErrorMessage
        {
            get => _sqlErrorMessage;
            set
            {
                _sqlErrorMessage = value;
                OnPropertyChanged(nameof(SQLErrorMessage));
            }
        }
        public bool IsTestConnectOracle
        {
            get => _isTestConnectOracle;
            set
            {
                _isTestConnectOracle = value;
                OnPropertyChanged(nameof(IsTestConnectOracle));
            }
        }
        public bool IsConnectedOracle
        {
            get => _isConnectedOracle;
            set
            {
                _isConnectedOracle = value;
                OnPropertyChanged(nameof(IsConnectedOracle));
            }
        }
        public string OracleErrorMessage
        {
            get => _oracleErrorMessage;
            set
            {
                _oracleErrorMessage = value;
                OnPropertyChanged(nameof(OracleErrorMessage));
            }
        }

        public bool IsTestConnectMySQL
        {
            get => _isTestConnectMySQL;
            set
            {
                _isTestConnectMySQL = value;
                OnPropertyChanged(nameof(IsTestConnectMySQL));
            }
        }
        public bool IsConnectedMySQL
        {
            get => _isConnectedMySQL;
            set
            {
                _isConnectedMySQL = value;
                OnPropertyChanged(nameof(IsConnectedMySQL));
            }
        }
        public string MySQLErrorMessage
        {
            get => _mySQLErrorMessage;
            set
            {
                _mySQLErrorMessage = value;
                OnPropertyChanged(nameof(MySQLErrorMessage));
            }
        }

        public ObservableCollection<string> SqlServerNameList
        {
            get => _sqlServerNameList;
            set
            {
                _sqlServerNameList = value;
                OnPropertyChanged(nameof(SqlServerNameList));
            }
        }

        /// <summary>
        /// Keeps the old index, stores and announces the new one, then runs the swap; the swap runs
        /// on every set, even when the value is unchanged.
        /// </summary>
        public int SelectedSqlServerConnectionIndex
        {
            get => _selectedSqlServerConnectionIndex;
            set
            {
                var oldValue = _selectedSqlServerConnectionIndex;
                _selectedSqlServerConnectionIndex = value;
                OnPropertyChanged(nameof(SelectedSqlServerConnectionIndex));
                HandleSqlServerConnectionChanged(oldValue, value);
            }
        }

        public ObservableCollection<string> OracleServerNameList
        {
            get => _oracleServerNameList;
            set
            {
                _oracleServerNameList = value;
                OnPropertyChanged(nameof(OracleServerNameList));
            }
        }

        /// <summary>
        /// Same pattern as SelectedSqlServerConnectionIndex, swapping the Oracle fields.
        /// </summary>
        public int SelectedOracleServerConnectionIndex
        {
            get => _selectedOracleServerConnectionIndex;
            set
            {
                var oldValue = _selectedOracleServerConnectionIndex;
                _selectedOracleServerConnectionIndex = value;
                OnPropertyChanged(nameof(SelectedOracleServerConnectionIndex));
                HandleOracleServerConnectionChanged(oldValue, value);
            }
        }

        public ObservableCollection<ChangeConnectionModel> ConnectionList
        {
            get => _connectionList;
            set
            {
                _connectionList = value;
                OnPropertyChanged(nameof(ConnectionList));
            }
        }

        public ObservableCollection<string> MySqlNameList
        {
            get => _mySqlNameList;
            set
            {
                _mySqlNameList = value;
                OnPropertyChanged(nameof(MySqlNameList));
            }
        }

        /// <summary>
        /// Same pattern as SelectedSqlServerConnectionIndex, swapping the MySQL fields.
        /// </summary>
        public int SelectedMySQLConnectionIndex
        {
            get => _selectedMySQLConnectionIndex;
            set
            {
                var oldValue = _selectedMySQLConnectionIndex;
                _selectedMySQLConnectionIndex = value;
                OnPropertyChanged(nameof(SelectedMySQLConnectionIndex));
                HandleMySQLConnectionChanged(oldValue, value);
            }
        }
        public ObservableCollection<GlobalFunctionModel> GlobalFunctionList
        {
            get => _globalFunctionList;
            set
            {
                _globalFunctionList = value;
                OnPropertyChanged(nameof(GlobalFunctionList));
            }
        }
        
        public ObservableCollection<UserGroup> UserGroups
        {
            get => _userGroups;
            set
            {
                _userGroups = value;
                OnPropertyChanged(nameof(UserGroups));
            }
        }
        public ObservableCollection<User> Users
        {
            get => _users;
            set
            {
                _users = value;
                OnPropertyChanged(nameof(Users));
            }
        }

        public ObservableCollection<ApiKey> ApiKeys
        {
            get => _apiKeys;
            set
            {
                _apiKeys = value;
                OnPropertyChanged(nameof(ApiKeys));
            }
        }
        #endregion

        #region Command
        /// <summary>
        /// Commands bound by the dialog view; each wraps one handler created in the constructor.
        /// </summary>
        public ICommand OnSave { get; set; }
        public ICommand OnClose { get; set; }
        public ICommand TestSQLConnect { get; set; }
        public ICommand TestOracelConnect { get; set; }
        public ICommand TestMySQLConnect { get; set; }
        public ICommand ChooseMongoDbBinPath { get; set; }
        public ICommand OnCreateNewSQLServerConnectionName { get; set; }
        public ICommand OnCreateNewOracleServerConnectionName { get; set; }
        public ICommand OnCreateNewMySQLConnectionName { get; set; }
        public ICommand OnAddNewGlobalFunction { get; set; }
        #endregion
    }
}
