using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Where a query or report data source reads its rows: a database table or collection, an
    /// Excel or CSV file (or a folder of them), or an HTTP API. ServerType holds the kind as the
    /// int of ServerTypeEnum. The fields are shared by the kinds: for files DatabaseName is the
    /// file or folder path and TableName the sheet, for an API ServerName is the URL and
    /// ServiceName the request body.
    /// </summary>
    public class SQLConnectionModelUI : ValidateBindableBase
    {
        #region private fields
        private int _serverType;
        private string _serverName;
        private string _databaseName;
        private string _serviceName;
        private string _userName;
        private string _passWord;
        private string _tableName;
        private string _customWhereQuery;
        private int? _limitedData;
        private int _delimiter;
        private int _fileEncoding;
        private int _sortFileBy;
        private int _startRowIndex = -1;
        private int _endRowIndex = -1;
        private int _totalColumn = -1;
        private bool _noFileHeader;
        private bool _isFolderSync;
        private int _syncFolderLevel = 1;
        private bool _equalsFileName;
        private bool _enableFilterFileName;
        private string _filterName;
        private bool _allowQuote;
        private bool _fastRead;
        private string _apiGetTokenAddress;
        private string _apiUserNameField = "username";
        private string _apiPasswordField = "password";
        private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
        private string _formatApiResponseDataFunction;
        private bool _isVisibleFilter;
        private ObservableCollection<object> _tableAndViewList = new ObservableCollection<object>();
        private Action<bool> _onErrorValueChanged;
        #endregion

        #region public properties
        public int ServerType { get => _serverType; set { _serverType = value; OnPropertyChanged(nameof(ServerType)); CheckValid(); } }
        /// <summary>
        /// The server address, the MongoDB connection string, or the URL of an API source.
        /// </summary>
        public string ServerName { get => _serverName; set { _serverName = value; OnPropertyChanged(nameof(ServerName)); CheckValid(); } }
        /// <summary>
        /// The database (the owner for Oracle), or the file or folder path of a file source.
        /// </summary>
        public string DatabaseName { get => _databaseName; set { _databaseName = value; OnPropertyChanged(nameof(DatabaseName)); CheckValid(); } }
        /// <summary>
        /// The Oracle service name, or the request body of an API source.
        /// </summary>
        public string ServiceName { get => _serviceName; set { _serviceName = value; OnPropertyChanged(nameof(ServiceName)); } }
        public string UserName { get => _userName; set { _userName = value; OnPropertyChanged(nameof(UserName)); } }
        public string PassWord { get => _passWord; set { _passWord = value; OnPropertyChanged(nameof(PassWord)); } }
        /// <summary>
        /// The table as written in a FROM clause (for example "[dbo].[Orders]"), the collection, or
        /// the Excel sheet.
        /// </summary>
        public string TableName { get => _tableName; set { _tableName = value; OnPropertyChanged(nameof(TableName)); OnPropertyChanged(nameof(NaturalTableName)); CheckValid(); } }
        public string CustomWhereQuery { get => _customWhereQuery; set { _customWhereQuery = value; OnPropertyChanged(nameof(CustomWhereQuery)); } }
        public int? LimitedData { get => _limitedData; set { _limitedData = value; OnPropertyChanged(nameof(LimitedData)); } }
        public int Delimiter { get => _delimiter; set { _delimiter = value; OnPropertyChanged(nameof(Delimiter)); } }
        public int FileEncoding { get => _fileEncoding; set { _fileEncoding = value; OnPropertyChanged(nameof(FileEncoding)); } }
        public int SortFileBy { get => _sortFileBy; set { _sortFileBy = value; OnPropertyChanged(nameof(SortFileBy)); } }
        /// <summary>
        /// -1 means no start row, end row or column count is set.
        /// </summary>
        public int StartRowIndex { get => _startRowIndex; set { _startRowIndex = value; OnPropertyChanged(nameof(StartRowIndex)); } }
        public int EndRowIndex { get => _endRowIndex; set { _endRowIndex = value; OnPropertyChanged(nameof(EndRowIndex)); } }
        public int TotalColumn { get => _totalColumn; set { _totalColumn = value; OnPropertyChanged(nameof(TotalColumn)); } }
        public bool NoFileHeader { get => _noFileHeader; set { _noFileHeader = value; OnPropertyChanged(nameof(NoFileHeader)); } }
        public bool IsFolderSync { get => _isFolderSync; set { _isFolderSync = value; OnPropertyChanged(nameof(IsFolderSync)); } }
        public int SyncFolderLevel { get => _syncFolderLevel; set { _syncFolderLevel = value; OnPropertyChanged(nameof(SyncFolderLevel)); } }
        public bool EqualsFileName { get => _equalsFileName; set { _equalsFileName = value; OnPropertyChanged(nameof(EqualsFileName)); } }
        public bool EnableFilterFileName { get => _enableFilterFileName; set { _enableFilterFileName = value; OnPropertyChanged(nameof(EnableFilterFileName)); } }
        public string FilterName { get => _filterName; set { _filterName = value; OnPropertyChanged(nameof(FilterName)); } }
        public bool AllowQuote { get => _allowQuote; set { _allowQuote = value; OnPropertyChanged(nameof(AllowQuote)); } }
        public bool FastRead { get => _fastRead; set { _fastRead = value; OnPropertyChanged(nameof(FastRead)); } }
        public string ApiGetTokenAddress { get => _apiGetTokenAddress; set { _apiGetTokenAddress = value; OnPropertyChanged(nameof(ApiGetTokenAddress)); } }
        public string ApiUserNameField { get => _apiUserNameField; set { _apiUserNameField = value; OnPropertyChanged(nameof(ApiUserNameField)); } }
        public string ApiPasswordField { get => _apiPasswordField; set { _apiPasswordField = value; OnPropertyChanged(nameof(ApiPasswordField)); } }
        public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList { get => _customApiHeaderList; set { _customApiHeaderList = value; OnPropertyChanged(nameof(CustomApiHeaderList)); } }
        public string FormatApiResponseDataFunction { get => _formatApiResponseDataFunction; set { _formatApiResponseDataFunction = value; OnPropertyChanged(nameof(FormatApiResponseDataFunction)); } }
        /// <summary>
        /// ServerName as it was saved; on load it takes the place of ServerName (AppSetting).
        /// </summary>
        public string BkServerName { get; set; }
        /// <summary>
        /// Set when the report template changed the data source's columns, so the next mapping
        /// load rebuilds the rows. Saved, so it survives until that load.
        /// </summary>
        public bool IsForceReloadMapping { get; set; }

        /// <summary>
        /// The table name without schema and quotes, for the catalog queries of the database
        /// kinds; the sheet or collection as it is for the other kinds.
        /// </summary>
        [JsonIgnore]
        public string NaturalTableName => ServerType == (int)ServerTypeEnum.SQLServer || ServerType == (int)ServerTypeEnum.MySQL || ServerType == (int)ServerTypeEnum.Oracle
            ? GetNaturalName(TableName) : TableName;
        [JsonIgnore]
        public bool HasFormatAPIResponseConverter => ServerType == (int)ServerTypeEnum.API && !string.IsNullOrWhiteSpace(FormatApiResponseDataFunction);
        [JsonIgnore]
        public bool IsVisibleFilter { get => _isVisibleFilter; set { _isVisibleFilter = value; OnPropertyChanged(nameof(IsVisibleFilter)); } }
        /// <summary>
        /// The tables, sheets or collections of the source (CustomTreeViewNode items), filled by
        /// ShowUpdateTable; choosing one sets TableName.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<object> TableAndViewList { get => _tableAndViewList; set { _tableAndViewList = value; OnPropertyChanged(nameof(TableAndViewList)); } }

        /// <summary>
        /// A file source needs its path and an API its URL; a database source needs the server,
        /// the database and the table it reads.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                switch (ServerType)
                {
                    case (int)ServerTypeEnum.API:
                        return !string.IsNullOrWhiteSpace(ServerName);
                    case (int)ServerTypeEnum.Excel:
                    case (int)ServerTypeEnum.CSV:
                        return !string.IsNullOrWhiteSpace(DatabaseName);
                    default:
                        return !string.IsNullOrWhiteSpace(ServerName) && !string.IsNullOrWhiteSpace(DatabaseName) && !string.IsNullOrWhiteSpace(TableName);
                }
            }
        }
        #endregion

        public SQLConnectionModelUI(Action<bool> onErrorValueChanged)
        {
            _onErrorValueChanged = onErrorValueChanged;
        }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        private void CheckValid()
        {
            ErrorValueChanged(!IsValidInfomation);
        }

        #region copy and compare
        /// <summary>
        /// A copy of the saved settings, without the error callback.
        /// </summary>
        public SQLConnectionModelUI Clone()
        {
            return JsonConvert.DeserializeObject<SQLConnectionModelUI>(JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Takes every saved setting of src; collections are copied, not shared.
        /// </summary>
        public void CopyFrom(SQLConnectionModelUI src)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(src), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        /// <summary>
        /// Takes only where src connects (server, database, service and login), so each query keeps
        /// its own table and file settings.
        /// </summary>
        public void CopyFromForChangeMultiConnection(SQLConnectionModelUI src)
        {
            ServerName = src.ServerName;
            DatabaseName = src.DatabaseName;
            ServiceName = src.ServiceName;
            UserName = src.UserName;
            PassWord = src.PassWord;
        }

        /// <summary>
        /// Rows come from the same table of the same server, so one SELECT can read the columns of
        /// both queries.
        /// </summary>
        public bool IsEqual(SQLConnectionModelUI other)
        {
            return other != null && ServerType == other.ServerType && ServerName == other.ServerName && DatabaseName == other.DatabaseName
                && ServiceName == other.ServiceName && UserName == other.UserName && TableName == other.TableName;
        }

        /// <summary>
        /// A sub-query on the main query's table reads its values from the main query's row.
        /// </summary>
        public bool IsEqualMainSubQuery(SQLConnectionModelUI subQueryConnection)
        {
            return IsEqual(subQueryConnection);
        }

        /// <summary>
        /// Whether a setting that decides the source's columns differs, so the mapping must be
        /// loaded again.
        /// </summary>
        public bool IsChange(SQLConnectionModelUI other)
        {
            return !IsEqual(other) || PassWord != other.PassWord || Delimiter != other.Delimiter || FileEncoding != other.FileEncoding
                || StartRowIndex != other.StartRowIndex || TotalColumn != other.TotalColumn || NoFileHeader != other.NoFileHeader
                || FormatApiResponseDataFunction != other.FormatApiResponseDataFunction;
        }

        public void ClearEmptyCustomApiHeader()
        {
            if (CustomApiHeaderList == null)
            {
                return;
            }
            foreach (var header in CustomApiHeaderList.Where(x => string.IsNullOrWhiteSpace(x.Key)).ToList())
            {
                CustomApiHeaderList.Remove(header);
            }
        }
        #endregion

        #region sql syntax
        /// <summary>
        /// A column as written in this kind's SQL: [name] for SQL Server, `name` for MySQL,
        /// "name" for Oracle. A join column written "t.price" gets each part quoted, and one
        /// written with an alias ("t.price AS p") is taken as the user wrote it. With tableName
        /// the column is qualified by it.
        /// </summary>
        public string GetSyntaxColumnName(string columnName, string tableName = null)
        {
            if (IndexOfAlias(columnName) != -1)
            {
                return columnName;
            }
            if (columnName.Contains("."))
            {
                return string.Join(".", columnName.Split('.').Select(QuoteName));
            }
            return tableName == null ? QuoteName(columnName) : tableName + "." + QuoteName(columnName);
        }

        /// <summary>
        /// The column a WHERE or ORDER BY can name: for "t.price AS p" the expression before AS.
        /// </summary>
        public string GetASColumnName(string columnName)
        {
            var index = IndexOfAlias(columnName);
            return index == -1 ? GetSyntaxColumnName(columnName) : columnName.Substring(0, index).Trim();
        }

        private static int IndexOfAlias(string columnName)
        {
            return columnName.IndexOf(" as ", StringComparison.OrdinalIgnoreCase);
        }

        private string QuoteName(string name)
        {
            switch (ServerType)
            {
                case (int)ServerTypeEnum.SQLServer: return "[" + name + "]";
                case (int)ServerTypeEnum.MySQL: return "`" + name + "`";
                case (int)ServerTypeEnum.Oracle: return "\"" + name + "\"";
                default: return name;
            }
        }

        /// <summary>
        /// "[dbo].[Orders]", "dbo.Orders" and "Orders" all give "Orders".
        /// </summary>
        internal static string GetNaturalName(string name)
        {
            return name?.Split('.').Last().Trim().Trim('[', ']', '`', '"');
        }
        #endregion

        #region order value
        /// <summary>
        /// Puts the query's last order value into a command or URL in place of [orderValue]; with
        /// a date value [toOrderDate] becomes the end of that day, and [toNowDate] is now. An API
        /// URL (isUrl) gets the values escaped, a SQL command gets them as literals of its kind.
        /// A null query (a report) has no order value.
        /// </summary>
        public string GetFormatOrderValue(QueryViewModel query, string text, bool isUrl = true)
        {
            return FormatOrderValue(query == null ? null : GetOrderValue(query), text, isUrl);
        }

        /// <summary>
        /// The order value as the query reads from it: a date becomes today with IsCurrentDate,
        /// or its day start with IsOrderByStartDay.
        /// </summary>
        private static object GetOrderValue(QueryViewModel query)
        {
            var value = query.LastOrderValue;
            if (value is DateTime date && query.InsertAndUpdateInfo != null)
            {
                if (query.InsertAndUpdateInfo.IsCurrentDate)
                {
                    return DateTime.Now.Date;
                }
                if (query.InsertAndUpdateInfo.IsOrderByStartDay)
                {
                    return date.Date;
                }
            }
            return value;
        }

        public string FormatOrderValue(object orderValue, string text, bool isUrl = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            text = text.Replace("[toNowDate]", FormatValue(DateTime.Now, isUrl));
            if (orderValue == null)
            {
                return text;
            }
            if (orderValue is DateTime date)
            {
                text = text.Replace("[toOrderDate]", FormatValue(date.Date.AddDays(1).AddSeconds(-1), isUrl));
            }
            return text.Replace("[orderValue]", FormatValue(orderValue, isUrl));
        }

        private string FormatValue(object value, bool isUrl)
        {
            if (isUrl)
            {
                return Uri.EscapeDataString(value is DateTime urlDate ? urlDate.ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (value is DateTime date)
            {
                var literal = "'" + date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                return ServerType == (int)ServerTypeEnum.Oracle ? $"TO_TIMESTAMP({literal}, 'YYYY-MM-DD HH24:MI:SS.FF3')" : literal;
            }
            if (value is string text)
            {
                if (ServerType == (int)ServerTypeEnum.MySQL)
                {
                    text = text.Replace("\\", "\\\\");
                }
                return "'" + text.Replace("'", "''") + "'";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The URL of an API sub-query; the caller fills in the [column] values of the parent row.
        /// </summary>
        public string GetFormatSubApiUrl(QueryViewModel query)
        {
            return GetFormatOrderValue(query, ServerName ?? "");
        }
        #endregion

        #region synced files
        // The files a folder source has synced are kept per query in its detail file
        // (AppSetting.GetQueryDetailSetting), with the time each was synced.
        private static QueryDetailModel Detail(Guid queryId)
        {
            return AppSetting.Instance.GetQueryDetailSetting(queryId);
        }

        public List<string> GetFilesSynced(Guid queryId)
        {
            return Detail(queryId).FilesSynced;
        }

        public List<string> GetFilesSyncedInFile(Guid queryId)
        {
            return Detail(queryId).FilesSynced;
        }

        public Dictionary<string, string> GetFilesTimeSyncedInFile(Guid queryId)
        {
            return Detail(queryId).FilesTimeSynced;
        }

        public bool ContainsFileSynced(string file, Guid queryId)
        {
            lock (AppSetting.Instance._lockQueryDetailSetting)
            {
                return Detail(queryId).FilesSynced.Contains(file);
            }
        }

        public void AddFileSynced(string file, Guid queryId)
        {
            AddFileSynced(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), queryId);
        }

        public void AddFileSynced(string file, string time, Guid queryId)
        {
            lock (AppSetting.Instance._lockQueryDetailSetting)
            {
                var detail = Detail(queryId);
                if (!detail.FilesSynced.Contains(file))
                {
                    detail.FilesSynced.Add(file);
                }
                detail.FilesTimeSynced[file] = time;
                detail.HasChanged = true;
            }
        }

        public void SetFilesSynced(List<string> files, Dictionary<string, string> times, Guid queryId)
        {
            lock (AppSetting.Instance._lockQueryDetailSetting)
            {
                var detail = Detail(queryId);
                detail.FilesSynced = files;
                detail.FilesTimeSynced = times;
            }
        }

        /// <summary>
        /// A query that does not keep its synced files in memory forgets them at the start and end
        /// of each run.
        /// </summary>
        public bool IsNotSaveFileSyncedToMemory(Guid queryId)
        {
            return !Detail(queryId).SaveFileSyncedToMemory;
        }

        public void ClearRunTimeFileSynced(Guid queryId)
        {
            SetFilesSynced(new List<string>(), new Dictionary<string, string>(), queryId);
        }
        #endregion

        #region table list
        /// <summary>
        /// The page is shown again: its buttons follow the current settings.
        /// </summary>
        public void UpdateWhenEnterPage()
        {
            CheckValid();
        }

        /// <summary>
        /// Reads the tables (SQL Server, MySQL, Oracle), collections (MongoDB) or sheets (Excel) of
        /// the source into TableAndViewList on a worker thread.
        /// </summary>
        public void ShowUpdateTable()
        {
            Task.Run(() =>
            {
                try
                {
                    var names = GetTableNames();
                    TableAndViewList = new ObservableCollection<object>(names.Select(x => (object)CustomTreeViewNode.Make(x, node => TableName = node.Name)));
                }
                catch (Exception ex)
                {
                    Util.Util.DispatcherBeginInvoke(() => System.Windows.Forms.MessageBox.Show(ex.Message));
                }
            });
        }

        private IEnumerable<string> GetTableNames()
        {
            switch (ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    return Names(SQLServerHelper.GetDataTable(this, "SELECT '[' + TABLE_SCHEMA + '].[' + TABLE_NAME + ']' FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME"));
                case (int)ServerTypeEnum.MySQL:
                    return Names(MySQLHelper.GetDataTable(this, "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME"));
                case (int)ServerTypeEnum.Oracle:
                    return Names(OracleServerHelper.GetDataTable(this, "SELECT TABLE_NAME FROM USER_TABLES ORDER BY TABLE_NAME"));
                case (int)ServerTypeEnum.MongoDB:
                    var mongoDb = MongoDbHelper.ConnectMongoDb(this, Guid.Empty);
                    try
                    {
                        return mongoDb.db.ListCollectionNames().ToList().OrderBy(x => x);
                    }
                    finally
                    {
                        mongoDb.Close();
                    }
                case (int)ServerTypeEnum.Excel:
                    return CSVHelper.GetSheets(DatabaseName, FileEncoding, false) ?? new string[0];
                default:
                    return new string[0];
            }
        }

        internal static IEnumerable<string> Names(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(x => x[0].ToString()).ToList();
        }
        #endregion
    }
}
