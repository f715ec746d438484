/*
 * Turns an HTTP request URL into a PDF report. ContainsUrl finds the report tab whose view or
 * download URI matches and returns a DeepClone of it. Load then fills one DataTable per data
 * source and hands the DataSet to FastReportHelper. Row loading is dispatched by server type
 * (MongoDB, SQL Server/MySQL/Oracle, CSV, Excel, API) into RowInfo lists, and per-column converter
 * scripts run on each row before its values are copied into the table. Static state is shared
 * under _lockCS: one QueryVarCls per report Id, passed to both filter scripts and converters.
 * Start logs each report's URLs and subscribes to report add/update/delete events.
 */
using MongoDB.Bson;
using ObdeNix.Report.Helpers;
using ObdeNix.Report.ViewModels;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.WebServer;
using static SQLServer2MongoDb.WebServer.Route;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;

namespace ObdeNix.Report.Services
{
    public static class ReportService
    {
        /// <summary>
        /// Walks Global.LayoutViewModel.QueryTabs under _lockCS and compares the URL exactly, case
        /// included, with each tab's ViewUri and DownUri. It returns the DeepClone result of the
        /// first match, so Load never receives the tab object held in the list itself. It returns
        /// null when no tab matches, which the caller must handle before calling Load.
        /// </summary>
        public static QueryViewModel ContainsUrl(string url)
        {
            lock (_lockCS)
            {
                foreach (var query in Global.LayoutViewModel.QueryTabs)
                {
                    if (query.Query.ViewUri == url || query.Query.DownUri == url)
                    {
                        return query.DeepClone();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Single lock shared by ContainsUrl and GetQueryVar, so the tab scan and the queryVars
        /// dictionary are never touched by two callers of these methods at once.
        /// </summary>
        static object _lockCS = new object();


        /// <summary>
        /// One QueryVarCls per report Id, created on first request. No code in this class removes
        /// entries, so an entry lives as long as the process. The same instance goes to custom
        /// filter scripts and to converter scripts for that report.
        /// </summary>
        static Dictionary<Guid, QueryVarCls> queryVars = new Dictionary<Guid, QueryVarCls>();

        /// <summary>
        /// Get-or-create under the lock: the first call for an Id adds a fresh QueryVarCls, and
        /// later calls with the same Id return that same instance. Any state a script stores in it
        /// therefore carries over from one report request to the next.
        /// </summary>
        public static QueryVarCls GetQueryVar(Guid id)
        {
            lock (_lockCS)
            {
                if (queryVars.ContainsKey(id) == false)
                {
                    queryVars.Add(id, new QueryVarCls());
                }
                return queryVars[id];
            }
        }

        /// <summary>
        /// Builds the report's DataSet and renders it. Each data source becomes a DataTable named
        /// after the source, with nullable columns typed through GetTypeFromName. Only sources
        /// marked IsFilled get rows. The URL is compared only after all data has loaded: ViewUri
        /// gives an inline PDF, DownUri gives a download named after the report, and any other URL
        /// gives NotFound.
        /// </summary>
        public static FQHttpResponse Load(string url, QueryViewModel report, Dictionary<string, RequestDataContent> requestData)
        {
            // One MyDb is shared by every data source in this call. LoadMongoData sets its
            // collection, and converter scripts read it for every later row, including rows from
            // non-Mongo sources that follow.
            var myDb = new MyDb();
            myDb.Query = report;
            myDb.ExtParam = new ExtParam()
            {
                SrcConnection = ""
            };

            DataSet dataSet = new DataSet();
            foreach (var dataSource in report.DataSources)
            {
                // A source that is not filled still gets its empty table and columns, so the
                // template always sees every table the report defines.
                DataTable dataTable = new DataTable(dataSource.Name);
                dataSet.Tables.Add(dataTable);
                foreach (var column in dataSource.Columns)
                {
                    var newColumn = new DataColumn(column.Name, column.DataType.GetTypeFromName())
                    {
                        AllowDBNull = true
                    };
                    dataTable.Columns.Add(newColumn);
                }
                if (dataSource.IsFilled)
                {
                    // Null here means the loader threw (already logged on the report), the server
                    // type matched no branch, or a loader that maps empty results to null found
                    // nothing; the source's table then stays empty.
                    var rowInfos = LoadRowInfos(report, dataSource, requestData, ref myDb);

                    if (rowInfos != null)
                    {
                        foreach (var rowInfo in rowInfos)
                        {
                            // Converter failures skip only this row: the error is logged against
                            // the report Id and the loop moves on, so the table can end up with
                            // fewer rows than were loaded.
                            try
                            {
                                ExecuteRowBefore(rowInfo, dataSource.MappingInfo, myDb); //update row before get data
                            }
                            catch (Exception ex) {
                                Global.LayoutViewModel.AddLog(report.Query.Id, LogItem.Error(ex));
                                continue;
                            }

                            var row = dataTable.NewRow();

                            // Each mapping writes into the DataTable column named by
                            // SelectedFieldItemText, so that name must exist among the source's
                            // Columns or the DataRow indexer throws. Unchecked mappings are set to
                            // DBNull rather than skipped.
                            foreach (var mapCol in dataSource.MappingInfo.MappingColumnInfos)
                            {
                                if (mapCol.IsChecked == false)
                                {
                                    row[mapCol.SelectedFieldItemText] = DBNull.Value;
                                    continue;
                                }
                                var value = rowInfo.GetNewMongoFieldValueOrDefault(mapCol.SelectedFieldItemText);
                                if (value != null)
                                {
                                    var dataType = dataTable.Columns[mapCol.SelectedFieldItemText].DataType;
                                    // Convert.ChangeType cannot target Nullable<T>, so a nullable
                                    // column type such as int? is unwrapped to int before
                                    // converting.
                                    var type = Nullable.GetUnderlyingType(dataType) ?? dataType;
                                    // A value that cannot be converted becomes DBNull, not a
                                    // failed row. For example, the text "abc" into an Int32 column
                                    // makes ChangeType throw, and the cell is left null.
                                    try
                                    {
                                        row[mapCol.SelectedFieldItemText] = Convert.ChangeType(value, type);
                                    }
                                    catch
                                    {
                                        row[mapCol.SelectedFieldItemText] = DBNull.Value;
                                    }
                                }
                                else
                                {
                                    row[mapCol.SelectedFieldItemText] = DBNull.Value;
                                }
                            }
                            dataTable.Rows.Add(row);
                        }
                    }
                }
            }

            if (url == report.Query.ViewUri)
            {
                // Both branches render the same PDF from the same template and report Id; only the
                // response type differs, and the download also gets the report Name plus ".pdf" as
                // its file name.
                return FQHttpResponse.ViewPDF(FastReportHelper.ExportPDF(dataSet, report.Query.TemplateFilePath, report.Query.Id), DateTime.Now);
            }
            else if (url == report.Query.DownUri)
            {
                return FQHttpResponse.DownloadPDF(FastReportHelper.ExportPDF(dataSet, report.Query.TemplateFilePath, report.Query.Id), report.Query.Name + ".pdf", DateTime.Now);
            }
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// Picks the loader from SQLConnectionInfo.ServerType, with SQL Server, MySQL and Oracle
        /// sharing one SQL loader. Any exception from a loader, including parse errors in request
        /// parameters or the "Get select column fail" check, is logged on the report and turned
        /// into a null result. An unrecognised server type also yields null.
        /// </summary>
        private static List<RowInfo> LoadRowInfos(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            try
            {
                if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
                    return LoadMongoData(report, dataSource, requestData, ref myDb);
                if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL || dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle || dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
                    return LoadSqlOracleMySqlData(report, dataSource, requestData, ref myDb);
                if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                    return LoadCSVData(report, dataSource, requestData, ref myDb);
                if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
                    return LoadExcelData(report, dataSource, requestData, ref myDb);
                if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
                    return LoadAPIData(report, dataSource, requestData, ref myDb);

            }
            catch (Exception ex)
            {
                report.AddLog(LogItem.Error(ex));
            }
            return null;
        }

        /// <summary>
        /// Reads rows from an API data source. The URL comes from ServerName through
        /// GetFormatOrderValue, and credentials, token address, custom headers and response
        /// formatting are passed straight to ApiHelper.GetData. ParseAPIData turns each record into
        /// a RowInfo, and the progress callback discards every message. GetSelectColumn is called
        /// for its column set and its check that at least one checked, non-custom column exists.
        /// </summary>
        private static List<RowInfo> LoadAPIData(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            GetSelectColumn(dataSource, out var selectColumnNames);

            var url = dataSource.SQLConnectionInfo.GetFormatOrderValue(null, dataSource.SQLConnectionInfo.ServerName, true);
            var serviceName = dataSource.SQLConnectionInfo.ServiceName;
            var columnDataManager = new ColumnDataManager(dataSource.MappingInfo, selectColumnNames)
            {
                Query = report,
                MappingInfo = dataSource.MappingInfo
            };


            return ApiHelper.GetData(
                        null, columnDataManager,
                        null, url, dataSource.SQLConnectionInfo.ApiGetTokenAddress, dataSource.SQLConnectionInfo.CustomApiHeaderList,
                        serviceName, dataSource.SQLConnectionInfo.UserName, dataSource.SQLConnectionInfo.PassWord, dataSource.SQLConnectionInfo.ApiUserNameField, dataSource.SQLConnectionInfo.ApiPasswordField, dataSource.SQLConnectionInfo.SortFileBy,
                        dataSource.SQLConnectionInfo.FileEncoding,
                        dataSource.SQLConnectionInfo.Delimiter,
                        dataSource.SQLConnectionInfo.DatabaseName,
                        dataSource.SQLConnectionInfo.FormatApiResponseDataFunction,
                        ParseAPIData, (msg, logType) => { }, false, null);
        }

        /// <summary>
        /// Reads rows from one Excel file, or from every file of a folder when IsFolderSync is set.
        /// Column positions are passed as DataIndex mapped to import info, and key columns come
        /// from InsertAndUpdateInfo. With NoFileHeader the reader is told TotalColumn, otherwise
        /// -1. Each row is built by ParseExcelData.
        /// </summary>
        private static List<RowInfo> LoadExcelData(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            GetSelectColumn(dataSource, out var selectColumnNames);

            var importExcelColumns = new Dictionary<int, ColumnImportInfo>();

            foreach (var column in dataSource.MappingInfo.MappingColumnInfos)
            {
                if (!column.IsChecked)
                    continue;
                if (column.IsCustomColumn)
                    continue;
                // When several checked mappings share a DataIndex, only the first one in
                // MappingColumnInfos supplies the import info; later duplicates are ignored.
                if (importExcelColumns.ContainsKey(column.DataIndex) == false)
                {
                    var newImportColInfo = new ColumnImportInfo(column.SQLColumnName.ToUnsignedLowerText(), column.SQLColumnName, column.SQLColumnName.ToLower());
                    importExcelColumns.Add(column.DataIndex, newImportColInfo);
                }
            }
            var keyColumnInfos = new Dictionary<string, string>();

            // Key columns are matched to mappings by SelectedFieldItemText, and only checked,
            // non-custom matches count. The dictionary is keyed by ToUnsignedLowerText of the SQL
            // column name, so two mappings giving the same key keep only the first.
            foreach (var keyCl in dataSource.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var mainInfo = dataSource.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);

                if (mainInfo == null)
                    continue;

                if (mainInfo.IsCustomColumn)
                    continue;

                if (keyColumnInfos.ContainsKey(mainInfo.SQLColumnName.ToUnsignedLowerText()) == false)
                {
                    keyColumnInfos.Add(mainInfo.SQLColumnName.ToUnsignedLowerText(), mainInfo.SQLColumnName);
                }
            }

            var columnDataManager = new ColumnDataManager(dataSource.MappingInfo, selectColumnNames)
            {
                Query = report,
                MappingInfo = dataSource.MappingInfo
            };
            List<RowInfo> list = null;
            // In folder mode every file returned by GetAllFileOnFolder is read with the same
            // settings, and the rows are appended in file order. Files that return null or no rows
            // add nothing, and an empty folder yields an empty list rather than null.
            if (dataSource.SQLConnectionInfo.IsFolderSync)
            {
                string matchFile;
                var allfiles = ExcelHelper.GetAllFileOnFolder(dataSource.SQLConnectionInfo.DatabaseName, dataSource.SQLConnectionInfo.SortFileBy, dataSource.SQLConnectionInfo.SyncFolderLevel, dataSource.SQLConnectionInfo.EqualsFileName, dataSource.SQLConnectionInfo.EnableFilterFileName, dataSource.SQLConnectionInfo.FilterName, out matchFile);

                list = new List<RowInfo>();
                foreach (var file in allfiles)
                {
                    var currentRowInfos = ExcelHelper.ReadExcel(null, columnDataManager,
                                            file, dataSource.SQLConnectionInfo.NaturalTableName,
                                            dataSource.SQLConnectionInfo.FileEncoding,
                                            keyColumnInfos, importExcelColumns, null,
                                            ParseExcelData, dataSource.SQLConnectionInfo.StartRowIndex, dataSource.SQLConnectionInfo.EndRowIndex,
                                            dataSource.SQLConnectionInfo.NoFileHeader == true ? dataSource.SQLConnectionInfo.TotalColumn : -1,
                                            null, false);
                    if (currentRowInfos != null && currentRowInfos.Count > 0)
                        list.AddRange(currentRowInfos);
                }
                return list;
            }
            // Single-file mode treats DatabaseName as the file path and returns the reader's
            // result unchanged, null or empty included; Load skips a null result.
            list = ExcelHelper.ReadExcel(null, columnDataManager,
                                                        dataSource.SQLConnectionInfo.DatabaseName, dataSource.SQLConnectionInfo.NaturalTableName,
                                                        dataSource.SQLConnectionInfo.FileEncoding,
                                                        keyColumnInfos, importExcelColumns, null,
                                                        ParseExcelData, dataSource.SQLConnectionInfo.StartRowIndex, dataSource.SQLConnectionInfo.EndRowIndex,
                                                        dataSource.SQLConnectionInfo.NoFileHeader == true ? dataSource.SQLConnectionInfo.TotalColumn : -1,
                                                        null, false);
            return list;
        }

        /// <summary>
        /// Reads rows from delimited or fixed-length text files, one file or a whole folder,
        /// building each row with ParseCSVData. It takes the same column, key-column and header
        /// settings as the Excel loader, plus delimiter, quoting, FastRead and the SyncThread count
        /// from InsertAndUpdateInfo.
        /// </summary>
        private static List<RowInfo> LoadCSVData(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            GetSelectColumn(dataSource, out var selectColumnNames);

            // The width map exists only for the fixed-length delimiter; otherwise null is passed
            // and the reader does not use widths.
            Dictionary<int, int> columnIndexAndLength = null;
            if (dataSource.SQLConnectionInfo.Delimiter == (int)CSVRowDelimiterEnum.FixedLengthCharacter)
            {
                columnIndexAndLength = new Dictionary<int, int>();
            }

            var importExcelColumns = new Dictionary<int, ColumnImportInfo>();

            foreach (var column in dataSource.MappingInfo.MappingColumnInfos)
            {
                if (column.IsChecked == true && column.IsCustomColumn == false)
                {

                    // A later checked mapping with an already seen DataIndex is skipped here. The
                    // earlier mapping with that index has already recorded its width below, so the
                    // width map is unaffected.
                    if (importExcelColumns.ContainsKey(column.DataIndex) == true)
                        continue;
                    var newImportColInfo = new ColumnImportInfo(column.SQLColumnName.ToUnsignedLowerText(), column.SQLColumnName, column.SQLColumnName.ToLower());
                    importExcelColumns.Add(column.DataIndex, newImportColInfo);
                }
                // Widths are recorded for every non-custom mapping, checked or not, because a
                // fixed-length reader needs every field's ByteSize to find where the selected
                // fields start.
                if (column.IsCustomColumn == false && columnIndexAndLength != null && columnIndexAndLength.ContainsKey(column.DataIndex) == false)
                {
                    columnIndexAndLength.Add(column.DataIndex, column.ByteSize);
                }
            }

            var keyColumnInfors = new Dictionary<string, string>();

            foreach (var keyCl in dataSource.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var mainInfo = dataSource.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                if (mainInfo == null)
                    continue;

                if (mainInfo.IsCustomColumn)
                    continue;

                if (keyColumnInfors.ContainsKey(mainInfo.SQLColumnName.ToUnsignedLowerText()) == false)
                {
                    keyColumnInfors.Add(mainInfo.SQLColumnName.ToUnsignedLowerText(), mainInfo.SQLColumnName);
                }
            }
            var columnDataManager = new ColumnDataManager(dataSource.MappingInfo, selectColumnNames)
            {
                Query = report,
                MappingInfo = dataSource.MappingInfo
            };
            List<RowInfo> list = null;
            if (dataSource.SQLConnectionInfo.IsFolderSync)
            {
                string matchFile;
                var allfiles = CSVHelper.GetAllFileOnFolder(dataSource.SQLConnectionInfo.DatabaseName, dataSource.SQLConnectionInfo.SortFileBy, dataSource.SQLConnectionInfo.SyncFolderLevel, dataSource.SQLConnectionInfo.EqualsFileName, dataSource.SQLConnectionInfo.EnableFilterFileName, dataSource.SQLConnectionInfo.FilterName, out matchFile);

                list = new List<RowInfo>();
                foreach (var file in allfiles)
                {
                    var currentRowInfos = CSVHelper.ReadData(null, columnDataManager,
                                                    file, dataSource.SQLConnectionInfo.NaturalTableName,
                                                    dataSource.SQLConnectionInfo.FileEncoding,
                                                    dataSource.SQLConnectionInfo.Delimiter,
                                                    dataSource.InsertAndUpdateInfo.SyncThread,
                                                    keyColumnInfors, importExcelColumns,
                                                    columnIndexAndLength, null,
                                                    false, null, ParseCSVData,
                                                    dataSource.SQLConnectionInfo.StartRowIndex,
                                                    dataSource.SQLConnectionInfo.NoFileHeader == true ? dataSource.SQLConnectionInfo.TotalColumn : -1,
                                                    dataSource.SQLConnectionInfo.AllowQuote, dataSource.SQLConnectionInfo.FastRead, null, false);
                    if (currentRowInfos != null && currentRowInfos.Count > 0)
                        list.AddRange(currentRowInfos);
                }
                return list;
            }

            list = CSVHelper.ReadData(null, columnDataManager,
                                                    dataSource.SQLConnectionInfo.DatabaseName, dataSource.SQLConnectionInfo.NaturalTableName,
                                                    dataSource.SQLConnectionInfo.FileEncoding,
                                                    dataSource.SQLConnectionInfo.Delimiter,
                                                    dataSource.InsertAndUpdateInfo.SyncThread,
                                                    keyColumnInfors, importExcelColumns,
                                                    columnIndexAndLength, null,
                                                    false, null, ParseCSVData,
                                                    dataSource.SQLConnectionInfo.StartRowIndex,
                                                    dataSource.SQLConnectionInfo.NoFileHeader == true ? dataSource.SQLConnectionInfo.TotalColumn : -1,
                                                    dataSource.SQLConnectionInfo.AllowQuote, dataSource.SQLConnectionInfo.FastRead, null, false);
            // Only the single-file path turns an empty result into null; the folder path above
            // returns its list even when it is empty.
            if (list == null || list.Count == 0)
                return null;
            return list;
        }

        private static List<RowInfo> LoadSqlOracleMySqlData(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            int limitData;
            if (dataSource.SQLConnectionInfo.LimitedData == null || dataSource.SQLConnectionInfo.LimitedData <= 0)
            {
                limitData = -1;
            }
            else
            {
                limitData = (int)dataSource.SQLConnectionInfo.LimitedData;
            }

            var allFieldColumns = GetSelectColumn(dataSource, out var selectColumnNames);
            var query = $"SELECT {allFieldColumns} FROM {dataSource.SQLConnectionInfo.TableName}";
            // Server type 0 is passed, so a filter beginning with "{" is not returned early as
            // Mongo JSON. Placeholders such as [now] or [key] are substituted, and text containing
            // "return " or "throw new " is run as a script first.
            var customWhereQuery = FormatCustomQueryFilter(dataSource.SQLConnectionInfo.CustomWhereQuery, 0, GetQueryVar(report.Query.Id), requestData);

            if (!string.IsNullOrEmpty(customWhereQuery))
            {
                var tempQuery = customWhereQuery.TrimStart();

                // A filter containing "JOIN " (any case) is merged by AppendCustomWhereQuery in
                // join mode. The base query has no " WHERE " here, so the join text is simply
                // appended: "SELECT a FROM T" with "JOIN U ON ..." becomes "SELECT a FROM T JOIN U
                // ON ...".
                if (tempQuery.ToUpper().Contains("JOIN "))
                {
                    query = AppendCustomWhereQuery(query, tempQuery, true);
                }
                else if (query.Contains(" WHERE "))
                {
                    query = AppendCustomWhereQuery(query, tempQuery);
                }
                else
                {
                    // A leading OR or AND is dropped so the filter can follow a new WHERE
                    // directly. For example, "AND Status = 1" gives "SELECT a,b FROM T WHERE
                    // Status = 1", while a filter that already contains "WHERE " is appended after
                    // a single space.
                    if (tempQuery.ToUpper().StartsWith("OR "))
                        tempQuery = tempQuery.Substring(3);
                    if (tempQuery.ToUpper().StartsWith("AND "))
                        tempQuery = tempQuery.Substring(4);
                    if (tempQuery.ToUpper().Contains("WHERE "))
                        query = query + " " + tempQuery;
                    else
                        query = query + " WHERE " + tempQuery;
                }
            }
            // The command is logged before parameter binding, so any "|type" suffixes are still
            // visible in the log; ParseSqlValue strips them from the query text afterwards.
            report.AddLog(LogItem.Info("Execute command: " + query));
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // Each request key is looked up as "@key" in the query. ParseSqlValue converts the
            // value and may rewrite the placeholder, and the parameter is stored under the
            // returned name. A repeated name overwrites the earlier value instead of throwing.
            if (requestData != null && requestData.Count > 0)
            {
                foreach (var core in requestData)
                {
                    var key = "@" + core.Key;
                    if (query.Contains(key))
                    {
                        var val = ParseSqlValue(key, core.Value, out var newKey, ref query);

                        if (parameters.ContainsKey(newKey))
                        {
                            parameters[newKey] = val;
                        }
                        else
                        {
                            parameters.Add(newKey, val);
                        }

                    }
                }
            }


            var columnDataManager = new ColumnDataManager(dataSource.MappingInfo, selectColumnNames)
            {
                Query = report,
            };

            List<RowInfo> list = null;
            // The same RowInfoHelper.Create callback is used for all three engines, receiving each
            // reader row and its index; only the helper class that opens the connection differs.
            if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
                list = SQLServerHelper.GetData(null,
                        dataSource.SQLConnectionInfo, query,
                        null,
                        (reader, rowIndex) => RowInfoHelper.Create(reader, dataSource.MappingInfo, rowIndex, columnDataManager),
                        limitData, parameters);
            else if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
                list = MySQLHelper.GetData(null,
                    dataSource.SQLConnectionInfo, query,
                    null,
                    (reader, rowIndex) => RowInfoHelper.Create(reader, dataSource.MappingInfo, rowIndex, columnDataManager),
                    limitData, parameters);
            else if (dataSource.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
                list = OracleServerHelper.GetData(null,
                    dataSource.SQLConnectionInfo, query,
                    null,
                    (reader, rowIndex) => RowInfoHelper.Create(reader, dataSource.MappingInfo, rowIndex, columnDataManager),
                    limitData, parameters);

            // An empty result is turned into null so Load leaves the table empty.
            if (list == null || list.Count == 0)
                return null;
            return list;
        }

        /// <summary>
        /// Loads a MongoDB collection, optionally filtered, and converts documents to RowInfos on
        /// 10 parallel tasks. It then restores the collection's order using a temporary _RowId. The
        /// collection is stored in myDb so converter scripts can query it later in Load.
        /// </summary>
        private static List<RowInfo> LoadMongoData(QueryViewModel report, ReportTableDataSource dataSource, Dictionary<string, RequestDataContent> requestData, ref MyDb myDb)
        {
            var lastCustomWhereQuery = FormatCustomQueryFilter(dataSource.SQLConnectionInfo.CustomWhereQuery, (int)ServerTypeEnum.MongoDB, GetQueryVar(report.Query.Id), requestData);
            // FormatCustomQueryFilter returns "" for a blank filter, so this length test decides
            // both whether to log and whether FindAll gets a filter or null.
            if (lastCustomWhereQuery.Length > 0)
            {
                report.AddLog(LogItem.Info("Execute command: " + lastCustomWhereQuery));
            }
            var mongoDb = MongoDbHelper.ConnectMongoDb(dataSource.SQLConnectionInfo, report.Query.Id);
            var mdbCol = mongoDb.GetCollection(dataSource.SQLConnectionInfo.TableName);
            myDb.mongoDbCollection = mdbCol;
            var result = mdbCol.FindAll(null, lastCustomWhereQuery.Length > 0 ? lastCustomWhereQuery : null, null);

            int rowIndex = 1;
            var total = result.Count;
            var rowInfos = new List<RowInfo>();
            object lockCs = new object();

            GetSelectColumn(dataSource, out var allFieldColumns);

            var columnDataManager = new ColumnDataManager(dataSource.MappingInfo, allFieldColumns)
            {
                Query = report,
            };
            // The work is split into 10 ranges of total / 10 documents, and the last task also
            // takes the remainder. With 25 documents each range is 2: tasks 0 to 8 cover indexes 0
            // to 17 and task 9 covers 18 to 24. With fewer than 10 documents every range but the
            // last is empty, and the last task does all the work.
            var maxNumberThread = 10;
            List<Task> tasks = new List<Task>();
            var numberOfItemPerThread = total / maxNumberThread;

            for (int i = 0; i < maxNumberThread; i++)
            {
                var startIndex = i * numberOfItemPerThread;
                var endIndex = i == maxNumberThread - 1 ? total : startIndex + numberOfItemPerThread;
                tasks.Add(
                    Task.Run(() =>
                            {
                                BsonDocument bdoc;
                                RowInfo rowInfo;
                                for (int j = startIndex; j < endIndex; j++)
                                {
                                    // Reading from result and appending to rowInfos both happen
                                    // under the one local lockCs, which all 10 tasks share.
                                    lock (lockCs)
                                    {
                                        bdoc = result[j];
                                    }

                                    // The position passed is j + 1, so row numbers follow the
                                    // document's place in the result list whatever order the tasks
                                    // finish in.
                                    rowInfo = RowInfoHelper.Create(bdoc, dataSource.MappingInfo, j + 1, columnDataManager);
                                    if (rowInfo != null)
                                    {
                                        // _RowId holds the source position only until the sort
                                        // below, then is reset.
                                        rowInfo._RowId = (uint)j;// this is temp data for order rows
                                        lock (lockCs)
                                        {
                                            rowInfos.Add(rowInfo);
                                            rowIndex++;
                                        }
                                    }
                                }
                            }));

            }

            // Blocks until every task ends; an exception in a task comes out of Wait as an
            // AggregateException, which LoadRowInfos catches and logs.
            Task.WhenAll(tasks).Wait();


            if (rowInfos == null || rowInfos.Count == 0)
                return null;

            // Tasks append in arbitrary order, so sorting on the saved position puts the rows back
            // in FindAll order before they are added to the table.
            rowInfos = rowInfos.OrderBy(x => x._RowId).ToList();

            // Clears the temporary positions back to 0 once the order is fixed.
            Parallel.ForEach(rowInfos, (x) => { x._RowId = 0;/* remove temp data*/ });

            return rowInfos;
        }

        /// <summary>
        /// Builds one RowInfo from an API record. There is one slot per BaseColumnData entry plus a
        /// final row-index slot, so 3 base columns give slots 0 to 2 for values and slot 3 for the
        /// index. A field is read only when the mapping is not custom and the record has it.
        /// Failures do not stop the loop: the row is flagged IsError, messages pile up one per
        /// line, and every column slot is still filled.
        /// </summary>
        private static RowInfo ParseAPIData(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);

            int colIndex = 0;

            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                var columnData = new ColumnDataObj(baseColumnData);
                var mappingColumnInfo = columnDataManager.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];

                try
                {
                    if (!mappingColumnInfo.IsCustomColumn && ApiHelper.ContainsField(dict, mappingColumnInfo.SQLColumnName))
                    {
                        columnData.SQLDataValue = GetApiDataValue(ApiHelper.GetFieldValue(dict, mappingColumnInfo.SQLColumnName), mappingColumnInfo);
                    }
                    // Required-field check: a non-custom column marked IsInsertNotNullChecked
                    // whose value is null or empty text throws, which lands in the catch below as
                    // a row error.
                    if (!(mappingColumnInfo.IsCustomColumn) && columnData.D.IsInsertNotNullChecked == true)
                    {
                        if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {columnData.D.SQLColumnName} is required");
                        }
                    }
                    // Any checked column with a converter makes HasColumnConverter true, which
                    // tells ExecuteRowBefore to prepare row data for the scripts.
                    if (mappingColumnInfo.IsChecked == true && mappingColumnInfo.EnableConverter == true)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnData.D.IsInsertChecked == true)
                        rowInfo.HasInsertField = true;
                    if (columnData.D.IsUpdateChecked == true)
                        rowInfo.HasUpdateField = true;

                }
                catch (Exception ex)
                {

                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        // The first error starts the message and later ones are appended on new
                        // lines. The inner exception's message is preferred when there is one, so
                        // a row with two bad fields carries both.
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }

                    columnDataManager.Query.AddLog(LogItem.Error(ex, $"Error at field {mappingColumnInfo.SelectedFieldItemText}[{mappingColumnInfo.Index}]"));
                }


                rowInfo.ColumnDatas[colIndex] = columnData;
                colIndex++;
            }


            // The extra slot reserved at construction holds the row-index column.
            rowInfo.ColumnDatas[colIndex] = RowInfoHelper.CreateRowIndexColumn(rowIndex);

            return rowInfo;
        }

        /// <summary>
        /// Same per-column rules as ParseAPIData, but every non-custom mapping is read from the
        /// Excel row by DataIndex, without a presence check. A missing cell reads as empty text,
        /// which then either fails the required check or parses to null or fails, depending on the
        /// column type.
        /// </summary>
        private static RowInfo ParseExcelData(ExcelRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);

            int colIndex = 0;

            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                var columnData = new ColumnDataObj(baseColumnData);
                var mappingColumnInfo = columnDataManager.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];

                try
                {
                    if (mappingColumnInfo.IsCustomColumn == false)
                    {
                        columnData.SQLDataValue = GetExcelDataValue(row, mappingColumnInfo, processInfo);
                    }

                    if (mappingColumnInfo.IsCustomColumn == false && columnData.D.IsInsertNotNullChecked == true)
                    {
                        if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {columnData.D.SQLColumnName} is required");
                        }
                    }
                    if (mappingColumnInfo.IsChecked == true && mappingColumnInfo.EnableConverter == true)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnData.D.IsInsertChecked == true)
                        rowInfo.HasInsertField = true;
                    if (columnData.D.IsUpdateChecked == true)
                        rowInfo.HasUpdateField = true;

                }
                catch (Exception ex)
                {

                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }

                    columnDataManager.Query.AddLog(LogItem.Error(ex, $"Error at field {mappingColumnInfo.SelectedFieldItemText}[{mappingColumnInfo.Index}]"));
                }


                rowInfo.ColumnDatas[colIndex] = columnData;
                colIndex++;
            }


            rowInfo.ColumnDatas[colIndex] = RowInfoHelper.CreateRowIndexColumn(lineIndex);

            return rowInfo;
        }

        /// <summary>
        /// Text-file version of the row builder. Its slot count depends on lineIndex and
        /// AddFileNameField: with 3 base columns, lineIndex 5 and file names on, there are 5 slots
        /// (values 0 to 2, row index 3, file name 4). With lineIndex -2 and file names off there
        /// are only the 3 value slots.
        /// </summary>
        private static RowInfo ParseCSVData(MyDataRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + ((lineIndex == -2) == true ? (processInfo.AddFileNameField == true ? 1 : 0) : (processInfo.AddFileNameField == true ? 2 : 1)));

            int colIndex = 0;

            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                var columnData = new ColumnDataObj(baseColumnData);
                var mappingColumnInfo = columnDataManager.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                try
                {
                    if (mappingColumnInfo.IsCustomColumn == false)
                    {
                        columnData.SQLDataValue = GetExcelDataValue(row, mappingColumnInfo, processInfo);
                    }
                    if (mappingColumnInfo.IsCustomColumn == false && columnData.D.IsInsertNotNullChecked == true)
                    {
                        if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {columnData.D.SQLColumnName} is required");
                        }

                    }
                    if (mappingColumnInfo.IsChecked == true && mappingColumnInfo.EnableConverter == true)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnData.D.IsInsertChecked == true)
                        rowInfo.HasInsertField = true;
                    if (columnData.D.IsUpdateChecked == true)
                        rowInfo.HasUpdateField = true;

                }
                catch (Exception ex)
                {
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }

                    columnDataManager.Query.AddLog(LogItem.Error(ex, $"Error at field {mappingColumnInfo.SelectedFieldItemText}[{mappingColumnInfo.Index}]"));
                }


                rowInfo.ColumnDatas[colIndex] = columnData;

                colIndex++;
            }

            // The row-index slot is only filled when lineIndex is not -2, matching the size chosen
            // at construction, and colIndex moves on so the file-name column lands in the next
            // slot.
            if (lineIndex != -2)
            {
                rowInfo.ColumnDatas[colIndex] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
                colIndex++;
            }
            if (processInfo.AddFileNameField == true)
            {
                rowInfo.ColumnDatas[colIndex] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
            }

            return rowInfo;
        }

        /// <summary>
        /// Converts an API field value to the mapping's SQLColumnDataType, with the type name
        /// compared lower-cased. Null becomes empty text first. Nullable types turn empty or
        /// unparsable text into null, while non-nullable types use Parse and so throw on bad input.
        /// Unknown type names return the text as is. Parsing follows the current culture's number
        /// and date formats.
        /// </summary>
        private static object GetApiDataValue(object value, MappingColumnInfo columnInfo)
        {
            var stringValue = value != null ? value.ToString() : "";
            if (stringValue == null || stringValue == "")
            {
                stringValue = string.Empty;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType.ToLower())
                {
                    case "string":
                        return stringValue;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (int.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return int.Parse(stringValue);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (long.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return long.Parse(stringValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (double.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return double.Parse(stringValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (decimal.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return decimal.Parse(stringValue);
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (DateTime.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return DateTime.Parse(stringValue);
                    default:
                        return stringValue;
                }
            }
            catch (Exception ex)
            {
                // Every parse failure is rethrown with the value and type in the message. For
                // example, "12a" for a non-nullable Int32 reports "Parse value failed: 12a, data
                // type: Int32, ...", which the row builder records as a field error.
                throw new Exception("Parse value failed: " + stringValue + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Excel-row version of the same conversion rules. The text comes from
        /// GetStringColumnValue, which already returns empty text for missing, null or blank cells.
        /// </summary>
        private static object GetExcelDataValue(ExcelRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            var stringValue = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            if (stringValue == null || stringValue == "")
            {
                stringValue = string.Empty;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType.ToLower())
                {
                    case "string":
                        return stringValue;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (int.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return int.Parse(stringValue);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (long.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return long.Parse(stringValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (double.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return double.Parse(stringValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (decimal.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return decimal.Parse(stringValue);
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (DateTime.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return DateTime.Parse(stringValue);
                    default:
                        return stringValue;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Parse value failed: " + stringValue.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Text-file overload used by ParseCSVData; the rules are identical, only the row type
        /// differs.
        /// </summary>
        private static object GetExcelDataValue(MyDataRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            var stringValue = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            if (stringValue == null || stringValue == "")
            {
                stringValue = string.Empty;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType.ToLower())
                {
                    case "string":
                        return stringValue;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (int.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return int.Parse(stringValue);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (long.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return long.Parse(stringValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (double.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return double.Parse(stringValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (decimal.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }

                        return decimal.Parse(stringValue);
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable == true)
                        {
                            if (string.IsNullOrEmpty(stringValue) == true)
                                return null;
                            if (DateTime.TryParse(stringValue, out var val))
                                return val;
                            return null;
                        }
                        return DateTime.Parse(stringValue);
                    default:
                        return stringValue;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Parse value failed: " + stringValue + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the mapping's DataIndex through SupportColumnsIndex to a cell position, then
        /// returns the trimmed cell text. It returns defaultValue when the index is unknown, lies
        /// past the last cell, or the cell is null or blank after trimming. For example, with {2 →
        /// 0} and a first cell of "  x ", key 2 gives "x".
        /// </summary>
        private static string GetStringColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo,
                        string defaultValue = "")
        {
            if (processInfo.SupportColumnsIndex.ContainsKey(columnKey) == false)
                return defaultValue;
            var index = processInfo.SupportColumnsIndex[columnKey];
            if (index >= row.CellValues.Length)
                return defaultValue;

            if (row.CellValues[index] == null)
                return defaultValue;
            var value = row.CellValues[index].ToString().Trim();
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }


        /// <summary>
        /// Same lookup over a MyDataRow's ItemArray instead of Excel cell values.
        /// </summary>
        private static string GetStringColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo,
                        string defaultValue = "")
        {
            if (processInfo.SupportColumnsIndex.ContainsKey(columnKey) == false)
                return defaultValue;
            var index = processInfo.SupportColumnsIndex[columnKey];
            if (index >= row.ItemArray.Length)
                return defaultValue;

            if (row.ItemArray[index] == null)
                return defaultValue;
            var value = row.ItemArray[index].ToString().Trim();
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Converts a request value for the SQL parameter "key" and may rewrite the query. The
        /// token starting at the first occurrence of key runs on while characters are letters,
        /// digits, '_' or '|'. If the token holds '|', the text before it becomes the parameter
        /// name, the text after it picks the type, and every copy of the token in the query is
        /// replaced by the bare name. Unknown types, or no '|', give the value as text, and parse
        /// errors propagate.
        /// </summary>
        private static object ParseSqlValue(string key, RequestDataContent value, out string newKey, ref string query)
        {
            newKey = key;
            var start = query.IndexOf(key);
            var filter = "";
            for (int i = start; i < query.Length; i++)
            {
                if (i > start && !char.IsLetterOrDigit(query[i]) && query[i] != '_' && query[i] != '|')
                    break;
                filter += query[i];
            }
            if (filter.Contains("|"))
            {
                newKey = filter.Split('|')[0];
                var type = filter.Split('|')[1];


                query = query.Replace(filter, newKey);
                // "date" keeps only the date part of the parsed value, so "@from|date" binds
                // midnight of the given day under the name "@from".
                if (type == "date")
                {
                    return DateTime.Parse(value.ToString()).Date;
                }
                else if (type == "datetime")
                {
                    return DateTime.Parse(value.ToString());
                }
                else if (type == "int")
                {
                    return int.Parse(value.ToString());
                }
                else if (type == "long")
                {
                    return long.Parse(value.ToString());
                }
                else if (type == "float")
                {
                    return float.Parse(value.ToString());
                }
                else if (type == "double")
                {
                    return double.Parse(value.ToString());
                }
                else if (type == "decimal")
                {
                    return decimal.Parse(value.ToString());
                }
                else if (type == "bool")
                {
                    return bool.Parse(value.ToString());
                }
                else if (type == "true")
                {
                    return value.ToString() == "1";
                }
                else if (type == "false")
                {
                    return value.ToString() == "0";
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Merges custom filter text into a query at its last " WHERE ". Adding 7, the length of "
        /// WHERE ", points just past that keyword. A query with no WHERE simply gets the text
        /// appended after a space, and a query ending in the keyword is returned unchanged. Plain
        /// conditions go in front of the existing ones followed by " AND ": "SELECT a FROM T WHERE
        /// x=1" with "y=2" becomes "SELECT a FROM T WHERE y=2 AND x=1".
        /// </summary>
        private static string AppendCustomWhereQuery(string query, string customWhereQuery, bool hasJoin = false)
        {
            var index = query.LastIndexOf(" WHERE ");
            if (index == -1)
            {
                query = query + " " + customWhereQuery;
            }
            else
            {
                index = index + 7;
                if (index < query.Length)
                {
                    // In join mode the text is split at its last "WHERE ". The join part is
                    // inserted just before the existing WHERE, and the condition part is merged
                    // after it like a plain filter. Text with no WHERE is inserted before the
                    // existing WHERE as a whole.
                    if (hasJoin == true)
                    {
                        var splitIndex = customWhereQuery.ToUpper().LastIndexOf("WHERE ");

                        if (splitIndex == -1)
                        {
                            query = query.Insert(index - 7, customWhereQuery);
                        }
                        else
                        {
                            var joinString = customWhereQuery.Substring(0, splitIndex);
                            var whereString = customWhereQuery.Substring(splitIndex).Replace("WHERE ", " ").Trim();

                            query = query.Insert(index - 7, joinString);
                            index = query.LastIndexOf(" WHERE ") + 7;
                            // Conditions starting with OR cannot go directly after WHERE, so they
                            // are added at the end of the query, or just before ORDER BY when the
                            // query has one.
                            if (whereString.ToUpper().StartsWith("OR "))
                            {
                                var orderByIndex = query.IndexOf("ORDER BY", index);
                                if (orderByIndex == -1)
                                {
                                    query = query + " " + whereString;
                                }
                                else
                                {
                                    query = query.Insert(orderByIndex - 1, " " + whereString);
                                }
                            }
                            else
                            {
                                query = query.Insert(index, whereString + " AND ");
                            }
                        }
                    }
                    else
                    {
                        if (customWhereQuery.ToUpper().Contains("WHERE "))
                            query = query.Insert(index, customWhereQuery.Replace("WHERE ", " ") + " AND ");
                        else if (customWhereQuery.ToUpper().StartsWith("OR "))
                        {
                            var orderByIndex = query.IndexOf("ORDER BY", index);
                            if (orderByIndex == -1)
                            {
                                query = query + " " + customWhereQuery;
                            }
                            else
                            {
                                query = query.Insert(orderByIndex - 1, " " + customWhereQuery);
                            }
                        }
                        else
                            query = query.Insert(index, customWhereQuery + " AND ");
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Expands placeholders in a custom filter. Blank input gives "". [now], [fromDate] and
        /// [toDate] become round-trip ("o") UTC strings for the current time, local midnight today,
        /// and one second before the next local midnight; in a UTC+2 zone [fromDate] is 22:00 of
        /// the previous day in UTC. Each [key] from the request data is then replaced by the
        /// value's text.
        /// </summary>
        private static string FormatCustomQueryFilter(string query, int serverType, QueryVarCls queryView, Dictionary<string, RequestDataContent> requestData)
        {
            if (string.IsNullOrWhiteSpace(query))
                return "";
            query = query.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"));
            query = query.Replace("[fromDate]", DateTime.Now.Date.ToUniversalTime().ToString("o"));
            query = query.Replace("[toDate]", DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o"));
            if (requestData != null)
                foreach (var core in requestData)
                {
                    if (query.Contains("[" + core.Key + "]"))
                    {
                        var val = core.Value.ToString();
                        query = query.Replace("[" + core.Key + "]", val);
                    }
                }
            // For MongoDB, text that starts with "{" after substitution is treated as a JSON
            // filter and returned without script evaluation.
            if (serverType == (int)ServerTypeEnum.MongoDB && query.Trim().StartsWith("{"))
                return query;
            // Text containing "return " or "throw new " is run as C# by CSharpScriptEngine2, with
            // the request values as string parameters and the report's QueryVarCls. A non-null
            // result's text replaces the filter, and a null result leaves the substituted text in
            // use.
            if (query.Contains("return ") || query.Contains("throw new "))
            {
                var parameters = new Dictionary<string, string>();
                if (requestData != null)
                    foreach (var core in requestData)
                    {
                        parameters.Add(core.Key, core.Value.ToString());
                    }
                var newQuery = CSharpScriptEngine2.ExecuteCustomFilter(query, parameters, queryView);
                {
                    if (newQuery != null)
                        return newQuery.ToString();
                }
            }
            return query;
        }

        /// <summary>
        /// Fills each column's MongoDataValue before Load copies values into the table. Rows
        /// flagged IsError are left untouched. For rows with a converter column,
        /// InitSQLServerRowData runs first so scripts have row data to read. Only checked columns
        /// with a mapping index are filled; a MappingColumnIdx of -1 means there is no mapping, and
        /// those columns are skipped.
        /// </summary>
        private static void ExecuteRowBefore(RowInfo rowInfo, MappingModel MappingInfo, MyDb myDb)
        {
            if (rowInfo.IsError == true)
                return;
            if (rowInfo.HasColumnConverter == true)
            {
                rowInfo.InitSQLServerRowData();
            }

            foreach (var columnData in rowInfo.ColumnDatas)
            {
                var columnInfo = columnData.D.MappingColumnIdx == -1 ? null : MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                if (columnInfo != null && columnInfo.IsChecked == true)
                {
                    columnData.MongoDataValue = GetMongoDataValueBefore(columnInfo, rowInfo, columnData, myDb);
                }
            }
        }

        private static object GetMongoDataValueBefore(MappingColumnInfo columnInfo, RowInfo rowInfo, ColumnDataObj columnData, MyDb myDb)
        {
            // A converter script runs only when EnableConverter is on and UseMongoValue is off. It
            // gets the shared Mongo collection (null unless a MongoDB source has loaded in this
            // Load call), ExtParam, the report Id, the column, the row data and the report's
            // QueryVarCls. Otherwise the raw value is passed through unchanged.
            if (columnInfo.EnableConverter == true && columnInfo.ConverterFunction.UseMongoValue == false)
                return CSharpScriptEngine2.ExcuteQueryConverter(myDb.mongoDbCollection, myDb.ExtParam, myDb.Query.Query.Id, columnInfo, columnData, null, rowInfo.SQLServerRowData, GetQueryVar(myDb.Query.Query.Id));
            return columnData.SQLDataValue;
        }

        /// <summary>
        /// Collects the SQL column names of checked, non-custom mappings into a SortedSet, which
        /// removes duplicates and sorts them. It throws when none remain. Each name is passed
        /// through GetSyntaxColumnName, including the table name when the custom filter contains
        /// JOIN in any case, and the results are joined with commas. For example, mappings b, a and
        /// a give the two names a then b.
        /// </summary>
        private static string GetSelectColumn(ReportTableDataSource dataSource, out SortedSet<string> selectColumnNames)
        {
            selectColumnNames = new SortedSet<string>();


            var hasJoin = string.IsNullOrEmpty(dataSource.SQLConnectionInfo.CustomWhereQuery) == false ? dataSource.SQLConnectionInfo.CustomWhereQuery.ToUpper().Contains("JOIN") : false;


            foreach (var column in dataSource.MappingInfo.MappingColumnInfos)
            {
                GetSelectColumn(column, ref selectColumnNames);
            }

            if (selectColumnNames.Count == 0)
                throw new Exception("Get select column fail");

            var allFieldColumns = "";

            foreach (var fieldName in selectColumnNames)
            {
                if (hasJoin == true)
                    allFieldColumns += dataSource.SQLConnectionInfo.GetSyntaxColumnName(fieldName, dataSource.SQLConnectionInfo.TableName) + ",";
                else
                    allFieldColumns += dataSource.SQLConnectionInfo.GetSyntaxColumnName(fieldName) + ",";
            }
            // Every name was followed by a comma, so dropping the last character removes only the
            // final one.
            return allFieldColumns.Substring(0, allFieldColumns.Length - 1);
        }

        /// <summary>
        /// Adds one mapping's SQLColumnName to the set, skipping unchecked and custom columns;
        /// custom columns have no source field to select.
        /// </summary>
        private static void GetSelectColumn(MappingColumnInfo column, ref SortedSet<string> selectColumnNames)
        {
            if (column.IsChecked == false)
                return;
            if (column.IsCustomColumn == true)
                return;
            selectColumnNames.Add(column.SQLColumnName);
        }

        /// <summary>
        /// Logs the full view and download URLs for every report tab, then subscribes to the static
        /// QueryViewModel events. Each call adds another set of handlers, so calling Start twice
        /// would log every later event twice.
        /// </summary>
        public static void Start()
        {
            var ipAddress = GetLocalIPAddress();

            foreach (var query in Global.LayoutViewModel.QueryTabs)
            {
                query.AddLog(LogItem.Info("View url: " + ipAddress + query.Query.ViewUri));
                query.AddLog(LogItem.Info("Download url: " + ipAddress + query.Query.DownUri));
            }

            QueryViewModel.Updated += QueryViewModel_Updated;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
            QueryViewModel.Added += QueryViewModel_Added; ;
        }

        /// <summary>
        /// Uses the first IPv4 address of the host's DNS entry and adds ApiServerPort unless it is
        /// 80. If the host has no IPv4 address it returns "", and the logged URLs then show only
        /// the path.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (GeneralSetting.Instance.SettingData.ApiServerPort != 80)
                        return "http://" + ip.ToString() + ":" + GeneralSetting.Instance.SettingData.ApiServerPort;

                    return "http://" + ip.ToString();
                }
            }
            return "";
        }

        private static void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            // Looks up the tab in QueryTabs by Id so the URLs are logged on the instance held in
            // the list, not on the event argument.
            var query = Global.LayoutViewModel.QueryTabs.Find(x => x.Query.Id == e.Query.Id);
            if (query != null)
            {
                var ipAddress = GetLocalIPAddress();
                query.AddLog(LogItem.Info("View url: " + ipAddress + query.Query.ViewUri));
                query.AddLog(LogItem.Info("Download url: " + ipAddress + query.Query.DownUri));
            }
        }

        private static void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
        }

        private static void QueryViewModel_Updated(object sender, QueryViewModel e)
        {
            // Logs the URLs again after an edit, since ViewUri or DownUri may have changed, and
            // calls ClearQueryConverter for the report Id so converter handling for that report
            // starts again from its cleared state.
            var query = Global.LayoutViewModel.QueryTabs.Find(x => x.Query.Id == e.Query.Id);
            if (query != null)
            {
                var ipAddress = GetLocalIPAddress();
                query.AddLog(LogItem.Info("Restart webserver"));
                query.AddLog(LogItem.Info("View url: " + ipAddress + query.Query.ViewUri));
                query.AddLog(LogItem.Info("Download url: " + ipAddress + query.Query.DownUri));

                CSharpScriptEngine2.ClearQueryConverter(query.Query.Id);
            }
        }

        /// <summary>
        /// Per-Load context handed to every loader and to ExecuteRowBefore. Query and ExtParam are
        /// set once at the start of Load; mongoDbCollection is set only by LoadMongoData and read
        /// by GetMongoDataValueBefore.
        /// </summary>
        private class MyDb
        {
            public ExtParam ExtParam;
            public MongoDbCollection mongoDbCollection;
            public QueryViewModel Query;

        }
    }
}
