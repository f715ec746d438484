using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Where a query writes its rows: a MongoDB collection, a SQL Server or MySQL table, a CSV or
    /// Excel file, or an HTTP API; ServerType holds the kind as the int of ServerTypeEnum. For a
    /// database ConnectionString is the connection string and CollectionName the collection or
    /// table ("[dbo].[Orders]" for SQL Server). For a file ConnectionString is the output folder,
    /// UserName the file name (date tokens such as [YYYY] allowed), CollectionName the extension
    /// ("*.csv") and DatabaseName the sheet. For an API ConnectionString is the URL.
    /// </summary>
    public class MongoDBConnectionModelUI : ValidateBindableBase
    {
        #region private fields
        private int _serverType = (int)ServerTypeEnum.MongoDB;
        private string _connectionString;
        private string _databaseName;
        private string _collectionName;
        private string _userName;
        private string _passWord;
        private int _delimiter;
        private int _fileEncoding;
        private int _exportNewLine;
        private bool _exportHeader = true;
        private bool _quotes;
        private int _startRowIndex;
        private string _excelTemplatePath;
        private int _exportLocation;
        private string _apiAddress;
        private string _ftpUserName;
        private string _ftpPassWord;
        private string _tokenAddress;
        private bool _authentication;
        private string _apiUserNameField = "username";
        private string _apiPasswordField = "password";
        private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
        private bool _fastExport;
        private bool _isVisibleFilter;
        private ObservableCollection<CustomTreeViewNode> _collectionList = new ObservableCollection<CustomTreeViewNode>();
        private Action<bool> _onErrorValueChanged;
        private Func<bool> _checkVisibleFastExport;
        #endregion

        #region public properties
        public int ServerType { get => _serverType; set { _serverType = value; OnPropertyChanged(nameof(ServerType)); OnPropertyChanged(nameof(IsVisibleFastExport)); CheckValid(); } }
        public string ConnectionString { get => _connectionString; set { _connectionString = value; OnPropertyChanged(nameof(ConnectionString)); CheckValid(); } }
        public string DatabaseName { get => _databaseName; set { _databaseName = value; OnPropertyChanged(nameof(DatabaseName)); CheckValid(); } }
        public string CollectionName { get => _collectionName; set { _collectionName = value; OnPropertyChanged(nameof(CollectionName)); CheckValid(); } }
        public string UserName { get => _userName; set { _userName = value; OnPropertyChanged(nameof(UserName)); } }
        public string PassWord { get => _passWord; set { _passWord = value; OnPropertyChanged(nameof(PassWord)); } }
        public int Delimiter { get => _delimiter; set { _delimiter = value; OnPropertyChanged(nameof(Delimiter)); } }
        public int FileEncoding { get => _fileEncoding; set { _fileEncoding = value; OnPropertyChanged(nameof(FileEncoding)); } }
        /// <summary>
        /// 0 writes "\r\n" line ends, 1 writes "\n".
        /// </summary>
        public int ExportNewLine { get => _exportNewLine; set { _exportNewLine = value; OnPropertyChanged(nameof(ExportNewLine)); } }
        public bool ExportHeader { get => _exportHeader; set { _exportHeader = value; OnPropertyChanged(nameof(ExportHeader)); } }
        public bool Quotes { get => _quotes; set { _quotes = value; OnPropertyChanged(nameof(Quotes)); } }
        public int StartRowIndex { get => _startRowIndex; set { _startRowIndex = value; OnPropertyChanged(nameof(StartRowIndex)); } }
        public string ExcelTemplatePath { get => _excelTemplatePath; set { _excelTemplatePath = value; OnPropertyChanged(nameof(ExcelTemplatePath)); } }
        /// <summary>
        /// 0 keeps the exported file local, 1 posts it to APIAddress, 2 uploads it to the FTP
        /// server at APIAddress.
        /// </summary>
        public int ExportLocation { get => _exportLocation; set { _exportLocation = value; OnPropertyChanged(nameof(ExportLocation)); CheckValid(); } }
        public string APIAddress { get => _apiAddress; set { _apiAddress = value; OnPropertyChanged(nameof(APIAddress)); CheckValid(); } }
        public string FTPUserName { get => _ftpUserName; set { _ftpUserName = value; OnPropertyChanged(nameof(FTPUserName)); } }
        public string FTPPassWord { get => _ftpPassWord; set { _ftpPassWord = value; OnPropertyChanged(nameof(FTPPassWord)); } }
        public string TokenAddress { get => _tokenAddress; set { _tokenAddress = value; OnPropertyChanged(nameof(TokenAddress)); } }
        public bool Authentication { get => _authentication; set { _authentication = value; OnPropertyChanged(nameof(Authentication)); } }
        public string ApiUserNameField { get => _apiUserNameField; set { _apiUserNameField = value; OnPropertyChanged(nameof(ApiUserNameField)); } }
        public string ApiPasswordField { get => _apiPasswordField; set { _apiPasswordField = value; OnPropertyChanged(nameof(ApiPasswordField)); } }
        public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList { get => _customApiHeaderList; set { _customApiHeaderList = value; OnPropertyChanged(nameof(CustomApiHeaderList)); } }
        public bool FastExport { get => _fastExport; set { _fastExport = value; OnPropertyChanged(nameof(FastExport)); } }
        /// <summary>
        /// ConnectionString as it was saved; on load it takes the place of ConnectionString
        /// (AppSetting).
        /// </summary>
        public string BkConnectionString { get; set; }

        /// <summary>
        /// Fast export is offered only for the sources the query allows it for.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibleFastExport => _checkVisibleFastExport != null && _checkVisibleFastExport();
        [JsonIgnore]
        public bool IsVisibleFilter { get => _isVisibleFilter; set { _isVisibleFilter = value; OnPropertyChanged(nameof(IsVisibleFilter)); } }
        /// <summary>
        /// The collections or tables of the destination, filled by OnTabEnter; choosing one sets
        /// CollectionName.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<CustomTreeViewNode> CollectionList { get => _collectionList; set { _collectionList = value; OnPropertyChanged(nameof(CollectionList)); } }

        /// <summary>
        /// Every kind needs its connection string (the folder of a file, the URL of an API); a
        /// database also needs the database and the collection or table, and an upload its
        /// address.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ConnectionString))
                {
                    return false;
                }
                switch (ServerType)
                {
                    case (int)ServerTypeEnum.API:
                        return true;
                    case (int)ServerTypeEnum.Excel:
                    case (int)ServerTypeEnum.CSV:
                        return ExportLocation == 0 || !string.IsNullOrWhiteSpace(APIAddress);
                    default:
                        return !string.IsNullOrWhiteSpace(DatabaseName) && !string.IsNullOrWhiteSpace(CollectionName);
                }
            }
        }
        #endregion

        public MongoDBConnectionModelUI(Action<bool> onErrorValueChanged, Func<bool> checkVisibleFastExport)
        {
            _onErrorValueChanged = onErrorValueChanged;
            _checkVisibleFastExport = checkVisibleFastExport;
        }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        private void CheckValid()
        {
            ErrorValueChanged(!IsValidInfomation);
        }

        #region copy
        /// <summary>
        /// Takes every saved setting of src; collections are copied, not shared.
        /// </summary>
        public void CopyFrom(MongoDBConnectionModelUI src)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(src), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        /// <summary>
        /// Takes only where src connects, so each query keeps its own collection or table.
        /// </summary>
        public void CopyFromForChangeMultiConnection(MongoDBConnectionModelUI src)
        {
            ConnectionString = src.ConnectionString;
            DatabaseName = src.DatabaseName;
            UserName = src.UserName;
            PassWord = src.PassWord;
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

        #region export file
        /// <summary>
        /// The folder the export file is written to: the output folder for a local file (date
        /// tokens filled), otherwise a temp folder beside the program, from which the file is
        /// uploaded and deleted.
        /// </summary>
        public string CreateExportPath()
        {
            var path = ExportLocation == 0 ? CSVHelper.GetFormattedFilterFileName(ConnectionString) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The file name with its date tokens filled; empty lets the export name the file by time.
        /// </summary>
        public string ParseExportFileName()
        {
            return string.IsNullOrWhiteSpace(UserName) ? UserName : CSVHelper.GetFormattedFilterFileName(UserName);
        }

        public string GetExportFileName()
        {
            return ParseExportFileName();
        }

        /// <summary>
        /// Keeps a copy of the chosen Excel template in the program's ExcelTemplates folder and
        /// points ExcelTemplatePath at it, so the export does not depend on the original file. An
        /// existing copy is replaced only with overwrite.
        /// </summary>
        public void CopyExcelTemplate(bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(ExcelTemplatePath) || !File.Exists(ExcelTemplatePath))
            {
                return;
            }
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelTemplates");
            var copyPath = Path.Combine(folder, Path.GetFileName(ExcelTemplatePath));
            if (string.Equals(Path.GetFullPath(ExcelTemplatePath), copyPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Directory.CreateDirectory(folder);
            if (overwrite || !File.Exists(copyPath))
            {
                File.Copy(ExcelTemplatePath, copyPath, true);
            }
            ExcelTemplatePath = copyPath;
        }

        /// <summary>
        /// The SQL Server table name without its schema: "[dbo].[Orders]" gives "Orders".
        /// </summary>
        public string GetSQLTableName()
        {
            return SQLConnectionModelUI.GetNaturalName(CollectionName);
        }
        #endregion

        #region collection list
        /// <summary>
        /// Reads the collections (MongoDB) or tables (SQL Server, MySQL) of the destination into
        /// CollectionList on a worker thread when the tab is shown.
        /// </summary>
        public void OnTabEnter()
        {
            Task.Run(() =>
            {
                try
                {
                    var names = GetCollectionNames();
                    CollectionList = new ObservableCollection<CustomTreeViewNode>(names.Select(x => CustomTreeViewNode.Make(x, node => CollectionName = node.Name)));
                }
                catch (Exception ex)
                {
                    Util.Util.DispatcherBeginInvoke(() => System.Windows.Forms.MessageBox.Show(ex.Message));
                }
            });
        }

        private IEnumerable<string> GetCollectionNames()
        {
            switch (ServerType)
            {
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
                case (int)ServerTypeEnum.SQLServer:
                    using (var connection = SQLServerHelper.ConnectToDb(this))
                    {
                        return SQLConnectionModelUI.Names(SQLServerHelper.GetDataTable(null, connection, "SELECT '[' + TABLE_SCHEMA + '].[' + TABLE_NAME + ']' FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_SCHEMA, TABLE_NAME", null));
                    }
                case (int)ServerTypeEnum.MySQL:
                    using (var connection = MySQLHelper.ConnectToDb(this))
                    {
                        return SQLConnectionModelUI.Names(MySQLHelper.GetDataTable(null, connection, "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME", null));
                    }
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// The first collection or table whose name contains text, ignoring case.
        /// </summary>
        public CustomTreeViewNode SearchCollection(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return CollectionList.FirstOrDefault(x => x.Name.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) != -1);
        }
        #endregion
    }
}
