/*
 * Opens and holds the destination of a transfer, chosen by the destination connection's server
 * type. The destination is a MongoDB collection, a SQL Server or MySQL connection plus table
 * metadata (identity, not-null, datetimeoffset and key columns), an in-memory row list for Excel
 * or CSV export, or just a flag for API output. When the source is MongoDB and no destination
 * MongoDB connection was opened, it also connects to the source collection. Clone creates worker
 * copies that reuse this instance's metadata instead of querying it again, and Close shuts those
 * copies down along with the parent. ExportToFile writes the collected rows to a file and,
 * depending on ExportLocation, uploads it over HTTP or FTP and then deletes the local copy.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;

namespace SQLServer2MongoDb.Services {
    public class DestDataServer
    {
        public SQLServer2MongoDb.ViewModels.QueryViewModel _query;
        private MongoDb _mongoDb;
        public MongoDbCollection _mongoDbCollection;
        private MongoDb _srcMongoDb;
        public MongoDbCollection _srcMongoDbConnection;
        public SqlConnection _sqlConnection;
        public MySqlConnection _mysqlConnection;
        /// <summary>
        /// These three lists are filled by Open for SQL Server and MySQL destinations and stay null
        /// for the other server types.
        /// </summary>
        public List<string> IdentityColumns;
        public List<string> NotNullColumns;
        public List<string> DateTimeZoneColumns;
        /// <summary>
        /// Name of the destination table's primary-key column. With several key columns it ends up
        /// as the last one the metadata query returns.
        /// </summary>
        public string KeyColumn;
        public Object KeyValue;
        /// <summary>
        /// Set to true on copies made by Clone.
        /// </summary>
        public bool IsMultiThread;
        public bool IsExportData { get; private set; }
        public bool IsSaveToAPI { get; private set; }
        public string ExportFilePath { get; private set; }
        /// <summary>
        /// Rows gathered for file export, each a map from field name to value. Created by Open for
        /// Excel and CSV and dropped by Close.
        /// </summary>
        public List<Dictionary<string, object>> ExportDataValues;
        /// <summary>
        /// Copies made by Clone; Close on this instance closes each of them.
        /// </summary>
        private List<DestDataServer> _cloneDataServers;
        /// <summary>
        /// Connects immediately, so the query's connection settings must be complete before
        /// construction.
        /// </summary>
        public DestDataServer(SQLServer2MongoDb.ViewModels.QueryViewModel query) {
            _query = query;
            Open();
        }

        /// <summary>
        /// Opens its own connections but copies the table metadata from src instead of querying the
        /// server.
        /// </summary>
        public DestDataServer(SQLServer2MongoDb.ViewModels.QueryViewModel query, DestDataServer src)
        {
            _query = query;
            Open(src);
        }

        /// <summary>
        /// Reconnects the MongoDB sides after Close has cleared them. As in Open, the source
        /// collection is opened only while no destination MongoDB connection exists.
        /// </summary>
        public void ReOpenForMongoDb()
        {
            if (_query.MongoDBConnectionInfo.ServerType == (int)Models.ServerTypeEnum.MongoDB && _mongoDb == null)
            {
                _mongoDb = MongoDbHelper.ConnectMongoDb(_query.MongoDBConnectionInfo, _query.Query.Id);
                _mongoDbCollection = _mongoDb.GetCollection(_query.MongoDBConnectionInfo.CollectionName);
            }
            if (_query.SQLConnectionInfo.ServerType == (int)Models.ServerTypeEnum.MongoDB && _srcMongoDb == null && _mongoDb == null)
            {
                _srcMongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query.Query.Id);
                _srcMongoDbConnection = _srcMongoDb.GetCollection(_query.SQLConnectionInfo.TableName);
            }
        }

        public void TestConnection()
        {

        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; for MySQL it
        /// also doubles backslashes, which MySQL treats as escapes inside strings. For example,
        /// O'Brien becomes O''Brien, and for MySQL a\b becomes a\\b. A null value is returned as
        /// null.
        /// </summary>
        private static string EscapeSqlLiteral(string value, bool isMySql = false)
        {
            if (value == null)
            {
                return null;
            }
            value = value.Replace("'", "''");
            return isMySql ? value.Replace("\\", "\\\\") : value;
        }

        /// <summary>
        /// MongoDBConnectionInfo describes the destination whatever its server type, and
        /// SQLConnectionInfo describes the source. When src is given, the relational metadata is
        /// copied from it and no schema queries run.
        /// </summary>
        public void Open(DestDataServer src = null)
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)Models.ServerTypeEnum.MongoDB:
                    _query.AddLog(LogItem.Info("Connect to MongoDB..."));
                    _mongoDb = MongoDbHelper.ConnectMongoDb(_query.MongoDBConnectionInfo, _query.Query.Id);
                    _mongoDbCollection = _mongoDb.GetCollection(_query.MongoDBConnectionInfo.CollectionName);
                    break;
                case (int)Models.ServerTypeEnum.SQLServer:
                    // Connect server to SQL
                    _query.AddLog(LogItem.Info("Connect to SQL Server..."));
                    _sqlConnection = SQLServerHelper.ConnectToDb(_query.MongoDBConnectionInfo);
                    IdentityColumns = new List<string>();
                    NotNullColumns = new List<string>();
                    DateTimeZoneColumns = new List<string>();
                    
                    if (src == null)
                    {
                        // CollectionName must be bracketed, as in [dbo].[Orders]: the text before
                        // the first ']' is [dbo, and Substring(1) drops the bracket to leave dbo.
                        string schemasName = _query.MongoDBConnectionInfo.CollectionName.Split(']')[0];
                        schemasName = schemasName.Substring(1);
                        // COLUMNPROPERTY on the full object name flags identity columns. The table
                        // and schema filters come from GetSQLTableName and the schema step above,
                        // so both must match the INFORMATION_SCHEMA values exactly.
                        string rawQuery = $@"SELECT *, COLUMNPROPERTY(object_id('{EscapeSqlLiteral(_query.MongoDBConnectionInfo.CollectionName)}'), COLUMN_NAME, 'IsIdentity') as IsIdentity FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = N'{EscapeSqlLiteral(_query.MongoDBConnectionInfo.GetSQLTableName())}' AND TABLE_SCHEMA = '{EscapeSqlLiteral(schemasName)}'";
                        DataTable infoColumnDt = SQLServerHelper.GetDataTable(null, _sqlConnection, rawQuery, null);
                        if (infoColumnDt != null && infoColumnDt.Rows.Count > 0)
                        {
                            foreach (DataRow row in infoColumnDt.Rows)
                            {
                                // Each column row can land in any of the three lists: not-null
                                // when IS_NULLABLE is NO, identity when IsIdentity is 1, and
                                // datetimeoffset by data type.
                                if (row["IS_NULLABLE"].ToString().ToLower() == "no")
                                {
                                    NotNullColumns.Add(row["COLUMN_NAME"].ToString());
                                }
                                if (row["IsIdentity"].ToString().ToLower() == "1")
                                {
                                    IdentityColumns.Add(row["COLUMN_NAME"].ToString());
                                }
                                if (row["DATA_TYPE"].ToString() == "datetimeoffset")
                                {
                                    DateTimeZoneColumns.Add(row["COLUMN_NAME"].ToString());
                                }
                            }
                        }

                        // Lists columns that belong to a constraint with IsPrimaryKey = 1.
                        // KeyColumn takes the last row returned, and an empty result makes Open
                        // throw, because the destination needs a key.
                        rawQuery = $@"SELECT COLUMN_NAME
                                FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
                                WHERE OBJECTPROPERTY(OBJECT_ID(CONSTRAINT_SCHEMA + '.' + QUOTENAME(CONSTRAINT_NAME)), 'IsPrimaryKey') = 1
                                AND TABLE_NAME = N'{EscapeSqlLiteral(_query.MongoDBConnectionInfo.GetSQLTableName())}' AND TABLE_SCHEMA = '{EscapeSqlLiteral(schemasName)}'
                                ";
                        infoColumnDt = SQLServerHelper.GetDataTable(null, _sqlConnection, rawQuery, null);
                        if (infoColumnDt != null && infoColumnDt.Rows.Count > 0)
                        {
                            foreach (DataRow row in infoColumnDt.Rows)
                            {
                                KeyColumn = row["COLUMN_NAME"].ToString();
                            }
                        }
                        else
                        {
                            throw new Exception("Not foud key column on table " + _query.MongoDBConnectionInfo.CollectionName);
                        }
                    }
                    else
                    {
                        // The lists are copied entry by entry into this instance's new lists, so
                        // later changes to one instance's lists do not reach the other's.
                        foreach(string col in src.IdentityColumns)
                        {
                            IdentityColumns.Add(col);
                        }
                        foreach (string col in src.NotNullColumns)
                        {
                            NotNullColumns.Add(col);
                        }
                        foreach (string col in src.DateTimeZoneColumns)
                        {
                            DateTimeZoneColumns.Add(col);
                        }
                        KeyColumn = src.KeyColumn;
                    }
                    break;
                case (int)Models.ServerTypeEnum.MySQL:
                    _query.AddLog(LogItem.Info("Connect to MySQL..."));
                    _mysqlConnection = MySQLHelper.ConnectToDb(_query.MongoDBConnectionInfo);
                    IdentityColumns = new List<string>();
                    NotNullColumns = new List<string>();
                    // DateTimeZoneColumns is created but only the SQL Server branch ever fills it;
                    // for MySQL it stays empty.
                    DateTimeZoneColumns = new List<string>();
                    if (src == null)
                    {
                        // A single information_schema query covers not-null, identity (EXTRA =
                        // auto_increment) and key (COLUMN_KEY = PRI). DatabaseName serves as the
                        // schema and CollectionName as the bare table name, both escaped for
                        // MySQL.
                        string rawQuery = $"select * from information_schema.columns where TABLE_SCHEMA = '{EscapeSqlLiteral(_query.MongoDBConnectionInfo.DatabaseName, true)}' and TABLE_NAME = '{EscapeSqlLiteral(_query.MongoDBConnectionInfo.CollectionName, true)}'";
                        DataTable infoColumnDt = MySQLHelper.GetDataTable(null, _mysqlConnection, rawQuery, null);
                        if (infoColumnDt != null && infoColumnDt.Rows.Count > 0)
                        {
                            foreach (DataRow row in infoColumnDt.Rows)
                            {
                                if (row["IS_NULLABLE"].ToString().ToLower() == "no")
                                {
                                    NotNullColumns.Add(row["COLUMN_NAME"].ToString());
                                }
                                if (row["EXTRA"] != DBNull.Value && row["EXTRA"].ToString().ToLower() == "auto_increment")
                                {
                                    IdentityColumns.Add(row["COLUMN_NAME"].ToString());
                                }
                                if (row["COLUMN_KEY"] != DBNull.Value && row["COLUMN_KEY"].ToString().ToLower() == "pri")
                                {
                                    KeyColumn = row["COLUMN_NAME"].ToString();
                                }
                            }
                            // Throws only when columns were found but none was PRI. If the query
                            // returned no rows, KeyColumn stays null and no exception is raised.
                            if (KeyColumn == null)
                            {
                                throw new Exception("Not foud key column on table " + _query.MongoDBConnectionInfo.CollectionName);
                            }
                        }
                    }
                    else
                    {
                        foreach (string col in src.IdentityColumns)
                        {
                            IdentityColumns.Add(col);
                        }
                        foreach (string col in src.NotNullColumns)
                        {
                            NotNullColumns.Add(col);
                        }
                        foreach (string col in src.DateTimeZoneColumns)
                        {
                            DateTimeZoneColumns.Add(col);
                        }
                        KeyColumn = src.KeyColumn;
                    }
                    break;
                // File targets open no connection; rows collect in ExportDataValues until
                // ExportToFile writes them.
                case (int)Models.ServerTypeEnum.Excel:
                    {
                        ExportFilePath = _query.MongoDBConnectionInfo.CreateExportPath();
                        IsExportData = true;
                        ExportDataValues = new List<Dictionary<string, object>>();
                    }
                    break;
                case (int)Models.ServerTypeEnum.CSV:
                    {
                        ExportFilePath = _query.MongoDBConnectionInfo.CreateExportPath();
                        IsExportData = true;
                        ExportDataValues = new List<Dictionary<string, object>>();
                    }
                    break;
                // API output only sets IsSaveToAPI here; no connection is made.
                case (int)Models.ServerTypeEnum.API:
                    {
                        IsSaveToAPI = true;
                    }
                    break;
            }

            // _mongoDb is null unless the destination is MongoDB, so the source collection is
            // opened only when the destination is something else.
            if (_mongoDb == null && _query.SQLConnectionInfo.ServerType == (int)Models.ServerTypeEnum.MongoDB) {
                _srcMongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, _query.Query.Id);
                _srcMongoDbConnection = _srcMongoDb.GetCollection(_query.SQLConnectionInfo.TableName);
            }
        }

        /// <summary>
        /// Releases what Open created for the current server type, then the source MongoDB
        /// connection, then every clone. SQL Server and MySQL connections are closed but their
        /// references are kept.
        /// </summary>
        public void Close()
        {
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)Models.ServerTypeEnum.MongoDB:
                    if (_mongoDb != null)
                    {
                        _mongoDb.Close();
                    }
                    // Nulling these lets ReOpenForMongoDb detect the closed state and reconnect.
                    _mongoDb = null;
                    _mongoDbCollection = null;
                    break;
                case (int)Models.ServerTypeEnum.SQLServer:
                    if (_sqlConnection != null)
                    {
                        _sqlConnection.Close();
                    }
                    break;
                case (int)Models.ServerTypeEnum.MySQL:
                    if (_mysqlConnection != null)
                    {
                        _mysqlConnection.Close();
                    }
                    break;
                case (int)Models.ServerTypeEnum.Excel:
                    {
                        ExportDataValues = null;
                        ExportFilePath = null;
                    }
                    break;
                case (int)Models.ServerTypeEnum.CSV:
                    {
                        ExportDataValues = null;
                        ExportFilePath = null;
                    }
                    break;
            }

            if (_srcMongoDb != null)
            {
                _srcMongoDb.Close();
                _srcMongoDb = null;
                _srcMongoDbConnection = null;
            }

            KeyValue = null;

            // Clones are closed and the list is dropped, so a later Clone starts a fresh list.
            if (_cloneDataServers != null) {
                foreach(DestDataServer dataServer in _cloneDataServers) {
                    dataServer.Close();
                }
                _cloneDataServers.Clear();
                _cloneDataServers = null;
            }
        }

        /// <summary>
        /// Does nothing unless Open set up a file target. With isExportEmpty, it first appends one
        /// row keyed by the destination field of every checked, insert-enabled column, each set to
        /// an empty string; repeated field names appear only once.
        /// </summary>
        public void ExportToFile(bool isExportEmpty = false)
        {
            if (!IsExportData)
            {
                return;
            }

            if (isExportEmpty)
            {
                Dictionary<string, object> emptyItem = new Dictionary<string, object>();
                foreach (var mColumn in _query.MappingInfo.MappingColumnInfos)
                {
                    if(mColumn.IsChecked && mColumn.IsInsertChecked && !emptyItem.ContainsKey(mColumn.SelectedFieldItemText))
                    {
                        emptyItem.Add(mColumn.SelectedFieldItemText, "");
                    }
                }
                ExportDataValues.Add(emptyItem);
            }

            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)Models.ServerTypeEnum.Excel:
                    // The template copy runs before the export, which then receives
                    // ExcelTemplatePath.
                    _query.MongoDBConnectionInfo.CopyExcelTemplate(false);
                    string excelFilePath = ExcelHelper.ExportFile(ExportFilePath, _query.MongoDBConnectionInfo.GetExportFileName(),
                        _query.MongoDBConnectionInfo.DatabaseName,
                        _query.MongoDBConnectionInfo.CollectionName,
                        _query.MongoDBConnectionInfo.StartRowIndex,
                        _query.MongoDBConnectionInfo.FileEncoding,
                        _query.MongoDBConnectionInfo.ExportHeader,
                        _query.MongoDBConnectionInfo.ExcelTemplatePath,
                        isExportEmpty,
                        ExportDataValues,
                        (isError, msg) =>
                        {
                            // The success message is logged only when the file stays local
                            // (ExportLocation 0), because the upload step logs its own outcome.
                            // Errors and all other messages are always logged.
                            if (!msg.StartsWith("Export successful file:") || _query.MongoDBConnectionInfo.ExportLocation == 0)
                            {
                                _query.AddLog(LogItem.Log(msg, isError));
                            }
                        }
                    );
                    // ExportFilePath now holds the path the helper actually wrote; the upload
                    // reads that file and then deletes it. When SendFileToNet returns something
                    // other than null, the path is replaced by it: an FTP address, the API
                    // response text, or an empty string after a reported API failure.
                    ExportFilePath = excelFilePath;
                    string urlExcelPath = SendFileToNet(_query, this.ExportFilePath);
                    if(urlExcelPath != null)
                    {
                        this.ExportFilePath = urlExcelPath;
                    }
                    break;
                case (int)Models.ServerTypeEnum.CSV:
                    string csvFilePath = CSVHelper.ExportFile(ExportFilePath, _query.MongoDBConnectionInfo.GetExportFileName(),
                        _query.MongoDBConnectionInfo.CollectionName,
                        _query.MongoDBConnectionInfo.FileEncoding,
                        _query.MongoDBConnectionInfo.Delimiter,
                        _query.MongoDBConnectionInfo.ExportNewLine,
                        _query.MongoDBConnectionInfo.ExportHeader,
                        _query.MongoDBConnectionInfo.Quotes,
                        isExportEmpty,
                        ExportDataValues,
                        (isError, msg) =>
                        {
                            if (!msg.StartsWith("Export successful file:") || _query.MongoDBConnectionInfo.ExportLocation == 0)
                            {
                                 _query.AddLog(LogItem.Log(msg, isError));
                            }
                        }
                    );
                    // Same path handling as the Excel branch: store the written path, then replace
                    // it with the upload result when that is not null.
                    ExportFilePath = csvFilePath;
                    string urlPath = SendFileToNet(_query, this.ExportFilePath);
                    if (urlPath != null)
                    {
                        this.ExportFilePath = urlPath;
                    }
                    break;
            }
        }

        /// <summary>
        /// The copy reads its metadata from this instance instead of querying the server, but opens
        /// its own connections. It is marked IsMultiThread and registered so that Close on this
        /// instance also closes it.
        /// </summary>
        public DestDataServer Clone() {
            DestDataServer dd = new DestDataServer(_query, this);
            dd.IsMultiThread = true;
            if(this._cloneDataServers == null) {
                this._cloneDataServers = new List<DestDataServer>();
            }
            this._cloneDataServers.Add(dd);
            return dd;
        }

        /// <summary>
        /// ExportLocation picks where the written file goes: 0 keeps it local and returns null, 1
        /// uploads it to an HTTP API, and 2 uploads it over FTP. Any other value returns null and
        /// leaves the file in place.
        /// </summary>
        public static string SendFileToNet(SQLServer2MongoDb.ViewModels.QueryViewModel query, string exportPath)
        {
            if(query.MongoDBConnectionInfo.ExportLocation == 0)
            {
                return null;
            }

            switch (query.MongoDBConnectionInfo.ExportLocation)
            {
                case 1:
                    return SendToAPI(query, exportPath);
                case 2:
                    return SendToFTP(query, exportPath);
            }
            return null;
        }

        private static string SendToAPI(SQLServer2MongoDb.ViewModels.QueryViewModel query, string exportPath)
        {
            query.AddLog(LogItem.Log($"Upload file to API: {query.MongoDBConnectionInfo.APIAddress}", LogTypeEnum.Info));

            // Adds action=UPLOAD after '&' when the address already has a query string, and after
            // '?' otherwise.
            string url = query.MongoDBConnectionInfo.APIAddress + (query.MongoDBConnectionInfo.APIAddress.Contains("?") ? "&": "?") + "action=UPLOAD";
            try
            {               
                Dictionary<string, string> data = new Dictionary<string, string>();
                // For API export the connection fields are reused: ConnectionString as the output
                // folder, UserName as the file name, CollectionName from its third character on as
                // the extension, and the FTP credentials as the login. Every slash or backslash in
                // the folder becomes the token --~-~--~ before sending.
                data.Add("outputFolder", query.MongoDBConnectionInfo.ConnectionString
                    .Replace("/", "--~-~--~")
                    .Replace("\\", "--~-~--~")
                    .Replace(Path.DirectorySeparatorChar.ToString(), "--~-~--~"));
                data.Add("fileName", query.MongoDBConnectionInfo.UserName);
                data.Add("fileExt", query.MongoDBConnectionInfo.CollectionName.Substring(2));
                data.Add("username", query.MongoDBConnectionInfo.FTPUserName);
                data.Add("password", query.MongoDBConnectionInfo.FTPPassWord);

                // .Result blocks until the upload completes; anything it throws is caught below
                // and logged.
                string result = HttpController.SendFile(url, exportPath, data).Result;

                // A response containing "success":false is logged as a failure and returns an
                // empty string, not null.
                if(result != null && result.Contains("\"success\":false"))
                {
                    query.AddLog(LogItem.Log($"Upload file to API fail: {result}", LogTypeEnum.Error));
                    return "";
                }

                query.AddLog(LogItem.Log($"Upload successfull file to API: {query.MongoDBConnectionInfo.APIAddress} -> {result}", LogTypeEnum.Success));
                return result;
            }
            catch (Exception ex)
            {
                query.AddLog(LogItem.Log(ex.Message, LogTypeEnum.Error));
                return null;
            }
            finally
            {
                // The local file is deleted whether the upload succeeded, was rejected or threw.
                if (File.Exists(exportPath))
                {
                    File.Delete(exportPath);
                }
            }
        }

        private static string SendToFTP(SQLServer2MongoDb.ViewModels.QueryViewModel query, string exportPath)
        {
            
            try
            {
                // Date placeholders in the folder are filled from the local clock, zero-padded:
                // month 3 gives [MM] 03 and second 7 gives [ss] 07. [fff] pads to four digits, so
                // 45 ms gives 0045.
                DateTime date = DateTime.Now;
                // Backslashes become '/' so the folder can be appended to the FTP URL as path
                // segments.
                string tempConnect = query.MongoDBConnectionInfo.ConnectionString.Replace("\\", "/");
                string directory = tempConnect.Replace(Path.DirectorySeparatorChar.ToString(), "/");
                directory = directory.Replace("[DD]", date.Day.ToString().PadLeft(2, '0'));
                directory = directory.Replace("[MM]", date.Month.ToString().PadLeft(2, '0'));
                directory = directory.Replace("[YYYY]", date.Year.ToString().PadLeft(4, '0'));
                directory = directory.Replace("[HH]", date.Hour.ToString().PadLeft(2, '0'));
                directory = directory.Replace("[mm]", date.Minute.ToString().PadLeft(2, '0'));
                directory = directory.Replace("[ss]", date.Second.ToString().PadLeft(2, '0'));
                directory = directory.Replace("[fff]", date.Millisecond.ToString().PadLeft(4, '0'));
                string ftpAddress = query.MongoDBConnectionInfo.APIAddress.StartsWith("ftp://") ? query.MongoDBConnectionInfo.APIAddress : ("ftp://" + query.MongoDBConnectionInfo.APIAddress);

                if(!CreateFTPDirectory(query, ftpAddress, directory))
                {
                    throw new Exception("Create directory fail");
                }

                // From here on the address includes the folder created above, and the file name is
                // appended next.
                ftpAddress = $"{ftpAddress}/{directory}";

                query.AddLog(LogItem.Log($"Save file to FTP: {ftpAddress}", LogTypeEnum.Info));
                // The file name comes from CSVHelper.GetExportFilePath with ParseExportFileName
                // and CollectionName, for Excel exports as well as CSV.
                ftpAddress = ftpAddress + "/" + CSVHelper.GetExportFilePath(null, query.MongoDBConnectionInfo.ParseExportFileName(), query.MongoDBConnectionInfo.CollectionName);

                var request = (FtpWebRequest)WebRequest.Create(ftpAddress);
                // Credentials are attached only when both the user name and the password are
                // non-blank; otherwise the request keeps FtpWebRequest's default login.
                if (!string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPUserName) 
                    && !string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPPassWord))
                {
                    request.Credentials = new NetworkCredential(query.MongoDBConnectionInfo.FTPUserName, query.MongoDBConnectionInfo.FTPPassWord);
                }
                request.Method = WebRequestMethods.Ftp.UploadFile;

                // The local file is copied straight into the FTP request stream, and both streams
                // are disposed afterwards.
                using (Stream fileStream = File.OpenRead(exportPath))
                using (Stream ftpStream = request.GetRequestStream())
                {
                    fileStream.CopyTo(ftpStream);
                }

                query.AddLog(LogItem.Log($"Save successfull file to FTP: {ftpAddress}", LogTypeEnum.Success));

                // Returns the full file URL, which ExportToFile stores as ExportFilePath.
                return ftpAddress;
            }
            catch (Exception ex)
            {
                query.AddLog(LogItem.Log(ex.Message, LogTypeEnum.Error));
                return null;
            }
            finally {
                if (File.Exists(exportPath))
                {
                    File.Delete(exportPath);
                }
            }
        }

        /// <summary>
        /// First checks the full folder path, and only if it is missing walks the path from the
        /// top, creating each missing level. For example, a/b/c checks a, then a/b, then a/b/c.
        /// </summary>
        private static bool CreateFTPDirectory(SQLServer2MongoDb.ViewModels.QueryViewModel query, string addresss, string directory)
        {
            //Check directory is existed
            if (DirectoryExists(query, addresss + "/" + directory))
            {
                return true;
            }

            var folders = directory.Split('/');

            string parent = "";
            foreach (string folder in folders)
            {
                string folderUrl = addresss + "/" + parent + folder;
                if (!DirectoryExists(query, folderUrl))
                {
                    // A failed MKD surfaces as an exception, which SendToFTP catches and logs.
                    if (!MakeDirectory(query, folderUrl))
                    {
                        throw new Exception("Make FPT Directory fail at " + folderUrl);
                    }
                }
                parent += folder + "/";
            }

            return true;
        }

        /// <summary>
        /// A successful directory listing counts as proof that the folder exists. Any error,
        /// including bad credentials or a lost connection, is read as a missing folder.
        /// </summary>
        private static bool DirectoryExists(SQLServer2MongoDb.ViewModels.QueryViewModel query, string addresss)
        {
            var request = (FtpWebRequest)WebRequest.Create(addresss);
            if (!string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPUserName)
                 && !string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPPassWord))
            {
                request.Credentials = new NetworkCredential(query.MongoDBConnectionInfo.FTPUserName, query.MongoDBConnectionInfo.FTPPassWord);
            }            
            request.Method = WebRequestMethods.Ftp.ListDirectory;

            try
            {
                // The response is only opened and disposed; its listing is never read.
                using (var response = (FtpWebResponse)request.GetResponse()) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                request = null;
            }
        }

        /// <summary>
        /// Sends an FTP MKD for the address; a failure propagates as an exception rather than a
        /// false result.
        /// </summary>
        private static bool MakeDirectory(SQLServer2MongoDb.ViewModels.QueryViewModel query, string addresss)
        {
            var request = (FtpWebRequest)WebRequest.Create(addresss);
            if (!string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPUserName)
                 && !string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.FTPPassWord))
            {
                request.Credentials = new NetworkCredential(query.MongoDBConnectionInfo.FTPUserName, query.MongoDBConnectionInfo.FTPPassWord);
            }
            request.Method = WebRequestMethods.Ftp.MakeDirectory;

            try
            {
                using (var response = (FtpWebResponse)request.GetResponse()) { }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                request = null;
            }
        }
    }
}
