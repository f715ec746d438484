/*
 * Loads the rows of a sub-query column from MongoDB, an HTTP API, or SQL Server, MySQL or Oracle.
 * In the custom filter, URL or credentials, each "[Column]" placeholder is replaced with the
 * matching value from the parent query's current row. The rows are then grouped by the one-to-many
 * reference key that GetReferencesOneToManyConvert picks. Results are cached per column text in
 * _columnSQLDataDict, and _columnSessionIdDict holds the run session id each entry was loaded
 * under. A cached result is reused only within the same session, and only if it did not depend on
 * the parent row. The ExecuteRowBefore methods prepare each row before it is written: they report
 * mapping errors, parse the raw data and compute each mapped column's Mongo value.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region Load  All Sub query  Data

        /// <summary>
        /// Runs the custom filter against the connection's collection, numbering the documents from
        /// 1 as they are converted into RowInfo objects, then groups them. When no document comes
        /// back it returns null, where the API and SQL loaders throw instead.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryMongoData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool mustLoadData = false;

            // Seeding the entry with Guid.Empty keeps the lookup on the next line from throwing,
            // and makes a first call differ from any real session id, so it always loads.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            // The cache is reused only when both hold: the entry was stored under this same
            // session id, and a result was cached for the column. For example, a first call with
            // session S finds Guid.Empty and loads. A second call with S returns the cached list,
            // but only if the first result was stored.
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                mustLoadData = true;
            }
            if (!mustLoadData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }
            // Both column helpers run before the ColumnDataManager is built, and the manager reads
            // this.selectColumnNames. Their return values are not used on this path.
            GetCustomOrderColumn();
            /// Select column
            GetSelectColumn();
            /// Where
            string whereAndCommand = "";
            if (!string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery))
            {
                whereAndCommand = _query.InsertAndUpdateInfo.CustomWhereQuery.Trim();
            }
            // The trimmed custom filter goes through FormatCustomQueryFilter before placeholders
            // are filled, so it is the formatted text that gets searched for "[Column]" markers.
            whereAndCommand = FormatCustomQueryFilter(whereAndCommand);
            ///add parameters to executed command
            bool isNoneDependFieldInSubQuery = true;
            // Each parent column with a non-null value fills its "[SQLColumnName]" marker with the
            // value's ToString(), unquoted. For example, "{ CustomerId: [Id] }" with Id 42 becomes
            // "{ CustomerId: 42 }", so any quoting must already be in the configured filter.
            foreach (ColumnDataObj col in parentQuery._parentSQLData.ColumnDatas)
            {
                if (col.SQLDataValue != null)
                {
                    string colNameReplace = $"[{col.D.SQLColumnName}]";
                    if (whereAndCommand.Contains(colNameReplace))
                    {
                        whereAndCommand = whereAndCommand.Replace(colNameReplace, col.SQLDataValue.ToString());
                        // Once any marker is filled, the result depends on the parent row and is
                        // kept out of the column cache below.
                        isNoneDependFieldInSubQuery = false;
                    }
                }
            }

            if (whereAndCommand.Length > 0)
                _query.AddLog(LogItem.Info("Execute command: " + whereAndCommand));

            // The connection opened here is closed in the finally block, on a normal return or an
            // exception alike.
            MongoDb dbMongo = MongoDbHelper.ConnectMongoDb(this._query.SQLConnectionInfo, this._query.Query.Id);
            try
            {
                // An empty filter is passed as null rather than as an empty string.
                var lstData = dbMongo.GetCollection(_query.SQLConnectionInfo.TableName).FindAll(parentQuery, whereAndCommand.Length > 0 ? whereAndCommand : null);

                // The previous ColumnDataManager is released before it is replaced, so each load
                // converts rows with a manager built for the current mapping and selected columns.
                if (_columnDataManager != null)
                    ReleaseColumnDataObj();
                _columnDataManager = new ColumnDataManager(_query.MappingInfo, this.selectColumnNames) { Query = _query };
                /// Map and convert data
                int rowIndex = 1;
                var rowData = new List<RowInfo>();
                foreach (var row in lstData)
                {
                    rowData.Add(RowInfoHelper.Create(row, _query.MappingInfo, rowIndex, _columnDataManager));
                    rowIndex += 1;
                }
                // The list is never null here. On zero documents the method returns before the
                // session id is recorded, so the next call loads again.
                if (rowData == null || rowData.Count == 0)
                {
                    return null;
                }

                // A limit of 0 is not -1, so GroupSqlRowData drops one group whenever it finds
                // more than one (see that method).
                rowData = GroupSqlRowData(rowData, 0, parentQuery, true, columnInfo);

                // Only results that used no parent value are cached. Dependent results never get a
                // cache entry, so the check at the top forces a reload for every parent row.
                if (isNoneDependFieldInSubQuery)
                {
                    if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                    {
                        _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, rowData);
                    }
                    else
                    {
                        _columnSQLDataDict[columnInfo.SelectedFieldItemText] = rowData;
                    }
                }
                // The session id is recorded even for dependent results. Because the entry was
                // created at the start, the update branch is the one taken.
                if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
                }
                else
                {
                    _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
                }

                return rowData;
            }
            finally
            {
                if (dbMongo != null)
                {
                    dbMongo.Close();
                }
            }
        }


        /// <summary>
        /// Fetches the sub-query rows through ApiHelper.GetData, with the URL and credentials
        /// filled in from the parent row, then groups and caches them the same way as the Mongo
        /// loader. An empty response throws.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryApiData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool mustLoadData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                mustLoadData = true;
            }
            if (!mustLoadData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }
            /// Select column
            GetSelectColumn();
            string CustomApiUrl = this._query.SQLConnectionInfo.GetFormatSubApiUrl(_query);
            // Null connection settings become empty strings, so the Replace calls below can run on
            // them.
            string applicationId = this._query.SQLConnectionInfo.ServiceName != null ? this._query.SQLConnectionInfo.ServiceName : "";
            string username = this._query.SQLConnectionInfo.UserName != null ? this._query.SQLConnectionInfo.UserName : "";
            string password = this._query.SQLConnectionInfo.PassWord != null ? this._query.SQLConnectionInfo.PassWord : "";
            bool isNoneDependFieldInSubQuery = true;
            foreach (ColumnDataObj col in parentQuery._parentSQLData.ColumnDatas)
            {
                if (col.SQLDataValue != null)
                {
                    string colNameReplace = $"[{col.D.SQLColumnName}]";
                    // A marker is filled in the credentials only when the same marker also appears
                    // in the URL. Markers that appear only in the application id, user name or
                    // password stay as they are.
                    if (CustomApiUrl.Contains(colNameReplace))
                    {
                        // Values placed in the URL are escaped with Uri.EscapeDataString, e.g. "a
                        // b&c" becomes "a%20b%26c". The credentials receive the raw text.
                        CustomApiUrl = CustomApiUrl.Replace(colNameReplace, Uri.EscapeDataString(col.SQLDataValue.ToString()));
                        applicationId = applicationId.Replace(colNameReplace, col.SQLDataValue.ToString());
                        username = username.Replace(colNameReplace, col.SQLDataValue.ToString());
                        password = password.Replace(colNameReplace, col.SQLDataValue.ToString());
                        isNoneDependFieldInSubQuery = false;
                    }
                }
            }
            // An empty application id is passed on as null.
            if (applicationId.Length == 0)
            {
                applicationId = null;
            }
            if (_columnDataManager != null)
                ReleaseColumnDataObj();
            _columnDataManager = new ColumnDataManager(_query.MappingInfo, this.selectColumnNames) { Query = _query };
            // The connection's token address, headers, field names, file options and response
            // formatter all go to ApiHelper.GetData. It also gets ParseAPIData for parsing and a
            // callback that writes each message into this query's log.
            List<RowInfo> rowData = ApiHelper.GetData<RowInfo>(parentQuery, _columnDataManager, null,
                      CustomApiUrl,
                      _query.SQLConnectionInfo.ApiGetTokenAddress, _query.SQLConnectionInfo.CustomApiHeaderList,
                      applicationId,
                      username,
                      password,
                      _query.SQLConnectionInfo.ApiUserNameField,
                      _query.SQLConnectionInfo.ApiPasswordField,
                      _query.SQLConnectionInfo.SortFileBy,
                      _query.SQLConnectionInfo.FileEncoding,
                      _query.SQLConnectionInfo.Delimiter,
                      _query.SQLConnectionInfo.DatabaseName,
                      _query.SQLConnectionInfo.FormatApiResponseDataFunction,
                      this.ParseAPIData, (string msg, Base.Enum.LogTypeEnum logType) =>
                      {
                          _query.AddLog(LogItem.Log(msg, logType));
                      });
            if (rowData == null || rowData.Count == 0)
            {
                throw new Exception("API return empty");
            }

            // As in the Mongo loader, a limit of 0 lets the grouping drop one group when more than
            // one exists.
            rowData = GroupSqlRowData(rowData, 0, parentQuery, true, columnInfo);

            if (isNoneDependFieldInSubQuery)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, rowData);
                }
                else
                {
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = rowData;
                }
            }
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return rowData;
        }

        /// <summary>
        /// Builds a SELECT for the relational source and adds an incremental filter on the order
        /// column starting from _query.LastOrderValue. It merges the custom WHERE text after
        /// filling the parent-row markers, then runs the statement on SQL Server, MySQL or Oracle,
        /// groups the rows and caches them like the other loaders.
        /// </summary>
        private List<RowInfo> LoadAllSubQuerySQLData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool mustLoadData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                mustLoadData = true;
            }
            if (!mustLoadData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }

            string selectedColumn = GetSelectColumn();
            // orderedColumn decides the filter form below. When it is null, the filter uses the
            // order column's syntax name with ">=" and no ORDER BY. Otherwise it uses the returned
            // expression with ">" or ">=" followed by ORDER BY.
            string orderedColumn = GetCustomOrderColumn();

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // topItem stays -1 in this method. The ternaries in the templates therefore add no
            // text before the column list, and ORDER BY is added whenever orderedColumn is set.
            int topItem = -1;

            string sql = null;


            // With no order column, or for a Data query, every row of the table is read with no
            // incremental filter.
            if (_query.InsertAndUpdateInfo.IsNoneOrderColumn || _query.Query.QueryType == Base.Enum.QueryTypeEnum.Data)
            {
                sql = $"SELECT {selectedColumn} FROM {_query.SQLConnectionInfo.TableName}";
            }
            else
            {
                if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                {

                    // For an integer key kept in a text column, a string LastOrderValue is used as
                    // is. Any other type is turned into text and passed through
                    // Util.Util.ParseInt.
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                    {
                        if (orderedColumn == null)
                        {
                            object obj;
                            if (_query.LastOrderValue.GetType() == typeof(string))
                            {
                                obj = _query.LastOrderValue;
                            }
                            else
                            {
                                obj = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            }
                            parameters.Add("@maxKeyId", obj);

                            // The inclusive ">=" means the row holding the last value is read
                            // again on the next run.
                            sql = $@"SELECT {(topItem == -1 ? "" : "")} {selectedColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                        }
                        else
                        {
                            object maxKeyIdVal;
                            if (_query.LastOrderValue.GetType() == typeof(string))
                            {
                                maxKeyIdVal = _query.LastOrderValue;
                            }
                            else
                            {
                                maxKeyIdVal = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            }
                            parameters.Add("@maxKeyId", maxKeyIdVal);
                            // With an order expression, the comparison is strict and rows come
                            // back sorted by that expression.
                            sql = $@"SELECT {(topItem == -1 ? "" : "")} {selectedColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {orderedColumn} > @maxKeyId 
                        {(topItem != -1 ? "" : $"ORDER BY {orderedColumn}")}";
                        }
                    }
                    else
                    {
                        if (orderedColumn == null)
                        {
                            // The date format comes from the column's converter and decides both
                            // how the last value is written and which operator is used in the else
                            // branch.
                            string dateTimeFormat = FindDateTimeFormatFromConverter();
                            object dateValue;
                            if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            {
                                string dateString;
                                if (_query.InsertAndUpdateInfo.IsCurrentDate == false)
                                {
                                    // A DateTime last value is sent as text in the converter's
                                    // format. With IsCurrentDate it is replaced by today's date at
                                    // midnight, and LastOrderValue is ignored.
                                    dateString = ((DateTime)_query.LastOrderValue).ToString(dateTimeFormat);
                                }
                                else
                                {
                                    DateTime currentDate = DateTime.Now.Date;
                                    dateString = currentDate.ToString(dateTimeFormat);
                                }
                                dateValue = dateString;
                            }
                            else
                            {   //string
                                dateValue = _query.LastOrderValue;
                            }
                            parameters.Add("@maxKeyId", dateValue);

                            sql = $@"SELECT {(topItem == -1 ? "" : "")} {selectedColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                        }
                        else
                        {
                            object dateValue;

                            string dateTimeFormat = FindDateTimeFormatFromConverter();

                            if (_query.LastOrderValue.GetType() == typeof(string))
                            {
                                DateTime currentDate;
                                if (_query.InsertAndUpdateInfo.IsCurrentDate == false)
                                {
                                    // A text last value is parsed with exactly the converter
                                    // format in the invariant culture. DateTime.ParseExact throws
                                    // FormatException when the text does not match that format.
                                    currentDate = DateTime.ParseExact(_query.LastOrderValue.ToString(), dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    currentDate = DateTime.Now.Date;
                                }
                                dateValue = currentDate;
                            }
                            else
                            {
                                dateValue = _query.LastOrderValue;
                            }
                            parameters.Add("@maxKeyId", dateValue);

                            sql = $@"SELECT {(topItem == -1 ? "" : "")} {selectedColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {orderedColumn} >{(dateTimeFormat.Contains("ss") ? "" : "=")} @maxKeyId 
                        {(topItem != -1 ? "" : $"ORDER BY {orderedColumn}")}";
                        }
                    }
                }
                else
                {   //Order column Date
                    // For a date-typed order column, IsCurrentDate substitutes today at midnight.
                    // Otherwise IsOrderByStartDay truncates the last value to its day, or the
                    // exact value is kept. A last value that is not a DateTime is used unchanged.
                    // The comparison operator comes from GetOrderOperatorString, and ORDER BY is
                    // always added.
                    if (_query.LastOrderValue.GetType() == typeof(DateTime))
                    {
                        parameters.Add("@maxKeyId", _query.InsertAndUpdateInfo.IsCurrentDate == false ? ((_query.InsertAndUpdateInfo.IsOrderByStartDay == false) ? (DateTime)_query.LastOrderValue : ((DateTime)_query.LastOrderValue).Date) : DateTime.Now.Date);
                    }
                    else
                    {
                        parameters.Add("@maxKeyId", _query.LastOrderValue);
                    }

                    sql = $@"SELECT {(topItem == -1 ? "" : "")} {selectedColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} {_query.InsertAndUpdateInfo.GetOrderOperatorString()} @maxKeyId 
                        ORDER BY {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)}";
                }
            }

            /// Label: Check Where String
            bool isNoneDependFieldInSubQuery = true;
            // Blank or whitespace-only custom WHERE text is ignored.
            if (_query.InsertAndUpdateInfo.CustomWhereQuery != null && _query.InsertAndUpdateInfo.CustomWhereQuery.Trim().Length > 0)
            {
                string whereString = string.Copy(_query.InsertAndUpdateInfo.CustomWhereQuery);
                bool isExsitColRef = false;
                foreach (ColumnDataObj col in parentQuery._parentSQLData.ColumnDatas)
                {
                    if (col.SQLDataValue != null)
                    {
                        string colNameReplace = $"[{col.D.SQLColumnName}]";
                        if (whereString.Contains(colNameReplace))
                        {
                            // Single quotes in the filled value are doubled. For example,
                            // "O'Brien" becomes "O''Brien", so a value wrapped in quotes in the
                            // configured text stays a single literal.
                            whereString = whereString.Replace(colNameReplace, col.SQLDataValue.ToString().Replace("'", "''"));
                            isNoneDependFieldInSubQuery = false;
                            isExsitColRef = true;
                        }
                    }
                }
                //Ep chuoi the join thi chay luon
                if (isExsitColRef || columnInfo.ConverterFunction.ReferencesType == Base.Enum.ReferencesTypeEnum.OneToMany)
                {
                    whereString = whereString.TrimStart();
                    // Text containing "JOIN " is appended after the whole statement unchanged.
                    if (whereString.ToUpper().Contains("JOIN "))
                    {
                        sql += " " + whereString;
                    }
                    else
                    if (sql.Contains(" WHERE "))
                    {
                        // posWhere points just past " WHERE " (7 characters), so inserted text
                        // becomes the first condition of the existing filter.
                        int posWhere = sql.LastIndexOf(" WHERE ") + 7;
                        if (posWhere < sql.Length)
                        {
                            if (whereString.ToUpper().Contains("WHERE "))
                            {
                                // For example, "WHERE Status = 1" turns "... WHERE Id > @maxKeyId"
                                // into "... WHERE  Status = 1 AND Id > @maxKeyId".
                                sql = sql.Insert(posWhere, whereString.Replace("WHERE ", " ") + " AND ");
                            }
                            else
                                if (whereString.ToUpper().StartsWith("OR "))
                            {
                                // An OR clause is placed before ORDER BY, one character back so
                                // that it lands ahead of the separating whitespace. For example,
                                // "WHERE Id > @maxKeyId ORDER BY Id" plus "OR Flag = 1" gives
                                // "WHERE Id > @maxKeyId OR Flag = 1 ORDER BY Id".
                                int posOrderBy = sql.IndexOf("ORDER BY", posWhere);
                                if (posOrderBy == -1)
                                {
                                    sql += " " + whereString;
                                }
                                else
                                {
                                    sql = sql.Insert(posOrderBy - 1, " " + whereString);
                                }
                            }
                            else
                            {
                                // Plain conditions are put ahead of the existing filter and joined
                                // with AND.
                                sql = sql.Insert(posWhere, whereString + " AND ");
                            }
                        }
                    }
                    else
                    {
                        // The statement has no WHERE yet, so a leading "OR " or "AND " is
                        // stripped. For example, "AND Status = 1" becomes " WHERE Status = 1".
                        if (whereString.ToUpper().StartsWith("OR "))
                        {
                            whereString = whereString.Substring(3);
                        }
                        if (whereString.ToUpper().StartsWith("AND "))
                        {
                            whereString = whereString.Substring(4);
                        }
                        if (whereString.ToUpper().Contains("WHERE "))
                        {
                            sql += " " + whereString;
                        }
                        else
                        {
                            sql += " WHERE " + whereString;
                        }
                    }
                }
            }
            _query.AddLog(LogItem.Info("Execute command " + sql));
            if (_columnDataManager != null)
                ReleaseColumnDataObj();
            _columnDataManager = new ColumnDataManager(_query.MappingInfo, this.selectColumnNames) { Query = _query };

            List<RowInfo> rowData = null;
            // The server type picks the reader: 0 for SQL Server, 6 for MySQL, 1 for Oracle. Any
            // other value leaves rowData null, and the empty check below throws. Each helper
            // passes the row index to the lambda, which converts the row with the current
            // ColumnDataManager.
            if (_query.SQLConnectionInfo.ServerType == 0)
            {  //SQL Server
                rowData = SQLServerHelper.GetData<RowInfo>(parentQuery, _query.SQLConnectionInfo, sql, null, (SqlDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                });
            }
            else
            if (_query.SQLConnectionInfo.ServerType == 6)
            {  //MySQL
                rowData = MySQLHelper.GetData<RowInfo>(parentQuery, _query.SQLConnectionInfo, sql, null, (MySqlDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                });
            }
            if (this._query.SQLConnectionInfo.ServerType == 1)
            {  // Oracle Server
                rowData = OracleServerHelper.GetData<RowInfo>(parentQuery, _query.SQLConnectionInfo, sql, null, (OracleDataReader reader, int rowIndex) =>
                {
                    return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                });
            }
            if (rowData == null || rowData.Count == 0)
            {
                // The exception message carries the full statement text.
                throw new Exception("Query " + sql + " return empty");
            }
            _query.AddLog(LogItem.Info($"Get successful {rowData.Count} items"));
            // A topItem of -1 means no group is dropped during grouping.
            rowData = GroupSqlRowData(rowData, topItem, parentQuery, true, columnInfo);

            if (isNoneDependFieldInSubQuery)
            {
                if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                {
                    _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, rowData);
                }
                else
                {
                    _columnSQLDataDict[columnInfo.SelectedFieldItemText] = rowData;
                }
            }
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }

            return rowData;
        }

        /// <summary>
        /// Groups rows by the reference key column or columns of the parent mapping. Each group
        /// head keeps the key in GroupValue and GroupValue2, and holds the group's rows, itself
        /// included, in SubRowInfos. For example, keys A, B, A give groups [B, A], and A's
        /// SubRowInfos are the third row then the first. When no key column is found, the input
        /// list is returned unchanged.
        /// </summary>
        private List<RowInfo> GroupSqlRowData(List<RowInfo> rowInfos, int limit, QueryServiceInfomation pquery, bool isChild = false, MappingColumnInfo pColumnInfo = null)
        {
            string foreignColumn, foreignColumn2;
            GetReferencesOneToManyConvert(pquery._query, isChild, out foreignColumn, out foreignColumn2);

            if (foreignColumn != null)
            {
                bool hasForeign2 = foreignColumn2 != null;
                List<RowInfo> refRowInfo = new List<RowInfo>();

                // Walking backwards makes the last row of each key in input order that key's head,
                // and fills SubRowInfos in reverse input order.
                for (int i = rowInfos.Count - 1; i >= 0; i--)
                {
                    RowInfo rowInfo = rowInfos[i];
                    var val = rowInfo.GetSQLColumnValue(foreignColumn);

                    // Rows whose key value is null are left out of the result.
                    if (val != null)
                    {
                        object val2 = hasForeign2 ? rowInfo.GetSQLColumnValue(foreignColumn2) : null;
                        RowInfo ri = null;
                        // Both keys must match when a second key exists and this row's second
                        // value is non-null. Otherwise only the first key is compared, so a row
                        // with a null second value joins the first group that has the same first
                        // value.
                        if (hasForeign2 && val2 != null)
                        {
                            ri = refRowInfo.Find(x => x.GroupValue.Equals(val) && Equals(x.GroupValue2, val2));
                        }
                        else
                        {
                            ri = refRowInfo.Find(x => x.GroupValue.Equals(val));
                        }
                        if (ri == null)
                        {
                            refRowInfo.Add(rowInfo);
                            rowInfo.GroupValue = val;
                            rowInfo.GroupValue2 = val2;
                            rowInfo.SubRowInfos = new List<RowInfo>();
                            rowInfo.SubRowInfos.Add(rowInfo);
                        }
                        else
                        {
                            ri.SubRowInfos.Add(rowInfo);
                        }
                    }
                }
                // When limit is not -1 and there are two or more groups, the group at index 0 is
                // dropped. That is the group holding the last input row. In the A, B, A example
                // this leaves only [B].
                if (limit != -1 && refRowInfo.Count > 1)
                {
                    refRowInfo.RemoveAt(0);
                }
                // Reversing orders the groups by the position of each key's last row, ascending.
                refRowInfo.Reverse();
                return refRowInfo;
            }
            return rowInfos;
        }

        /// <summary>
        /// Finds the first checked, enabled sub-query converter column in pquery's mapping that has
        /// a reference type and a sub-query id. It sets _oneToManySubQueryId to that sub-query and
        /// returns the SQL column names of its reference columns.
        /// </summary>
        private void GetReferencesOneToManyConvert(QueryViewModel pquery, bool isChild, out string foreignColName1, out string foreignColName2)
        {
            foreignColName1 = null;
            foreignColName2 = null;
            // Resetting first means _oneToManySubQueryId stays Guid.Empty when no column
            // qualifies.
            _oneToManySubQueryId = Guid.Empty;
            foreach (var mm in pquery.MappingInfo.MappingColumnInfos)
            {
                if (mm.IsChecked && mm.EnableConverter && mm.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.None &&
                    mm.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery && mm.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    // As a child, every reference type except ManyToOne is accepted. As a parent,
                    // every type except OneToMany is accepted.
                    if ((isChild || mm.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.OneToMany) &&
                        (!isChild || mm.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.ManyToOne))
                    {
                        _oneToManySubQueryId = mm.ConverterFunction.SubQueryId;
                        // The column indexes are resolved in this instance's own _query mapping,
                        // not in pquery's. If the first index is not found, both names stay null
                        // while _oneToManySubQueryId remains set, so GroupSqlRowData returns its
                        // input unchanged.
                        MappingColumnInfo mc1 = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == mm.ConverterFunction.ReferencesColumnIndex);
                        if (mc1 == null)
                        {
                            //Has not options
                            return;
                        }
                        foreignColName1 = mc1.SQLColumnName;
                        // An index of -1 means there is no second reference column.
                        MappingColumnInfo mc2 = mm.ConverterFunction.ReferencesColumnIndex2 == -1 ? null : _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == mm.ConverterFunction.ReferencesColumnIndex2);
                        if (mc2 != null)
                        {
                            foreignColName2 = mc2.SQLColumnName;
                        }
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Prepares one row before it is written. A row that failed mapping is reported to the
        /// catch-all trigger under the "MAPPING" stage and then skipped. Otherwise the raw data is
        /// parsed when needed, and each mapped, checked column gets its Mongo value.
        /// </summary>
        private void ExecuteRowBefore(RowInfo rowInfo)
        {
            if (rowInfo.IsError)
            {
                if (this._hasTriggerCatchAllErr)
                {
                    this.HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            // Raw data is parsed only for rows that have a column converter, or for Data queries.
            if (rowInfo.HasColumnConverter || this._query.Query.QueryType == Base.Enum.QueryTypeEnum.Data)
            {  /// parse data
                rowInfo.InitSQLServerRowData();
            }

            if (this._query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj col in rowInfo.ColumnDatas)
                {
                    // A MappingColumnIdx of -1 marks a column with no mapping entry, and it is
                    // skipped.
                    MappingColumnInfo mapColumnInfo = col.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[col.D.MappingColumnIdx];
                    if (mapColumnInfo != null && mapColumnInfo.IsChecked)
                    {
                        col.MongoDataValue = GetMongoDataValueBefore(mapColumnInfo, rowInfo, col);
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as ExecuteRowBefore, except that the Mongo value computation runs under
        /// _lockMultiThread. Parsing the row stays outside the lock.
        /// </summary>
        private void ExecuteRowBeforeAsync(RowInfo rowInfo)
        {
            if (rowInfo.IsError)
            {
                if (this._hasTriggerCatchAllErr)
                {
                    this.HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            if (rowInfo.HasColumnConverter || this._query.Query.QueryType == Base.Enum.QueryTypeEnum.Data)
            {  /// parse data
                rowInfo.InitSQLServerRowData();
            }

            if (this._query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj col in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo mapColumnInfo = col.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[col.D.MappingColumnIdx];
                    if (mapColumnInfo != null && mapColumnInfo.IsChecked)
                    {
                        // The lock lets only one thread that shares this instance run
                        // GetMongoDataValueBefore at a time.
                        lock (this._lockMultiThread)
                        {
                            col.MongoDataValue = GetMongoDataValueBefore(mapColumnInfo, rowInfo, col);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
