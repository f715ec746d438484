/*
 * Turns records from an API source, and rows from spreadsheet-style readers, into typed column
 * values grouped as RowInfo rows. It also finds the matching row in a sub-query's data for
 * one-to-many lookups. GetAPIData checks the order-column state and rebuilds the select column set
 * through GetSelectColumn. It then picks the URL and body from a custom filter or the connection
 * settings and hands ParseAPIData to ApiHelper.GetData as the per-record parser, and every field
 * in a record goes through GetApiDataValue. For sub-queries, GetSQLDataByConditionFilter loads
 * rows through LoadAllSubQueryData and walks the converter's condition filters in
 * GetCFromAllSQLData. These methods share instance state: selectColumnNames, _columnDataManager,
 * _triggerData, the per-column session dictionaries and the failure flag _getSyncDataFailed.
 */
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// WriteAPI methods for QueryServiceInfomation.
    /// </summary>
    public partial class QueryServiceInfomation
    {
        // Helper methods for API data processing
        private object GetExcelDataValue(MyDataRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            // GetStringColumnValue returns its default "" when the column is unmapped, out of
            // range, null or blank after trimming, so sqlDataString is never null here; the check
            // below only normalizes it.
            string sqlDataString = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            if (string.IsNullOrEmpty(sqlDataString))
                sqlDataString = string.Empty;
            try
            {
                // The switch dispatches on the configured type name, and any name not listed falls
                // to default and stays a string. Nullable columns map empty text to null, and
                // unparsable text to a logged warning plus null, so the row carries on.
                // Non-nullable columns call Parse, so "" or "12a" for int32 throws and is
                // rewrapped by the catch below.
                switch (columnInfo.SQLColumnDataType)
                {
                    case "string":
                        return sqlDataString;
                    case "int32":
                        // For example, "12a" on a nullable int32 column logs one warning and
                        // yields null, while "42" yields the boxed int 42.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(sqlDataString))
                                return null;
                            if (Int32.TryParse(sqlDataString, out int nullableIntValue))
                                return nullableIntValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {sqlDataString} to Int32 invalid"));
                            return null;
                        }
                        else
                            return Int32.Parse(sqlDataString);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(sqlDataString))
                                return null;
                            if (Int64.TryParse(sqlDataString, out long nullableLongValue))
                                return nullableLongValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {sqlDataString} to Int64 invalid"));
                            return null;
                        }
                        else
                            return Int64.Parse(sqlDataString);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(sqlDataString))
                                return null;
                            if (Double.TryParse(sqlDataString, out double nullableDoubleValue))
                                return nullableDoubleValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {sqlDataString} to Double invalid"));
                            return null;
                        }
                        else
                            return Double.Parse(sqlDataString);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(sqlDataString))
                                return null;
                            if (Decimal.TryParse(sqlDataString, out decimal nullableDecimalValue))
                                return nullableDecimalValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {sqlDataString} to Decimal invalid"));
                            return null;
                        }
                        else
                            return Decimal.Parse(sqlDataString);
                    // "datetime" and "date" share one branch, so both become a full DateTime;
                    // TryParse and Parse use the current culture's formats.
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(sqlDataString))
                                return null;
                            if (DateTime.TryParse(sqlDataString, out DateTime nullableDateTimeValue))
                                return nullableDateTimeValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {sqlDataString} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return DateTime.Parse(sqlDataString);
                    default:
                        return sqlDataString;
                }
            }
            catch (Exception ex)
            {
                // Any FormatException or OverflowException is replaced by a plain Exception whose
                // text holds the raw value and the type. "3000000000" on a non-nullable int32
                // column ends up here. The original exception is kept only as message text, not as
                // InnerException.
                throw new Exception($"Parse value failed: {sqlDataString}, data type: {columnInfo.SQLColumnDataType}, exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the same type rules as GetExcelDataValue, but to a value already pulled from an
        /// API record. Non-string values are round-tripped through ToString before parsing. For
        /// example, a record number 7 becomes "7" and then the boxed int 7 for an int32 column.
        /// </summary>
        private object GetApiDataValue(object value, MappingColumnInfo columnInfo)
        {
            // A null field value becomes "", so a nullable column yields null and a non-nullable
            // numeric column fails to parse.
            string stringValue = value?.ToString() ?? "";
            if (string.IsNullOrEmpty(stringValue))
                stringValue = string.Empty;
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "string":
                        return stringValue;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (Int32.TryParse(stringValue, out int nullableIntValue))
                                return nullableIntValue;
                            // Unlike the spreadsheet path, these warnings print the configured
                            // type name taken from the mapping, for example "int32", rather than a
                            // fixed .NET type name.
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {stringValue} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return Int32.Parse(stringValue);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (Int64.TryParse(stringValue, out long nullableLongValue))
                                return nullableLongValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {stringValue} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return Int64.Parse(stringValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (Double.TryParse(stringValue, out double nullableDoubleValue))
                                return nullableDoubleValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {stringValue} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return Double.Parse(stringValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (Decimal.TryParse(stringValue, out decimal nullableDecimalValue))
                                return nullableDecimalValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {stringValue} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return Decimal.Parse(stringValue);
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(stringValue))
                                return null;
                            if (DateTime.TryParse(stringValue, out DateTime nullableDateTimeValue))
                                return nullableDateTimeValue;
                            _query.AddLog(LogItem.Warning($"Warning at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}] - Convert {stringValue} to {columnInfo.SQLColumnDataType} invalid"));
                            return null;
                        }
                        else
                            return DateTime.Parse(stringValue);
                    default:
                        return stringValue;
                }
            }
            catch (Exception ex)
            {
                // ParseAPIData catches this exception per field, marks the row as an error and
                // appends the message, so one bad field does not stop the remaining columns.
                throw new Exception($"Parse value failed: {stringValue}, data type: {columnInfo.SQLColumnDataType}, exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches one batch from the API source as grouped RowInfo rows. It returns null when the
        /// order column is missing, or when a callback was given and nothing came back. It returns
        /// an empty list when an exception occurs, when nothing came back without a callback, or
        /// when grouping yields null.
        /// </summary>
        private List<RowInfo> GetAPIData(CustomQueryFilter customFilter, MemoryOptimizationCallback callback)
        {
            try
            {
                // LastOrderValue is seeded from the configured start value only while it is still
                // null, so a value already present is kept for this fetch.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
                    _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
                // Order-based sync cannot run without a selected order column. The run is flagged
                // as failed, the "ErrorGetData" key is set on the trigger data, and the catch-all
                // trigger handler takes precedence over the data-error handler.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
                {
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error("Order column is null"));
                    SetErrorKeyToTriggerData("ErrorGetData");
                    if (_hasTriggerCatchAllErr)
                        HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                    else if (_hasTriggerCatchDataErr)
                        HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                    return null;
                }
                // This call rebuilds selectColumnNames, which the ColumnDataManager below is built
                // from, so it has to run before that constructor.
                GetSelectColumn();
                string serviceUrl;
                // URL precedence runs from a custom query, to a custom API URL, to a URL formatted
                // from the connection and the query's current state.
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                    serviceUrl = customFilter.CustomQuery;
                else if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl))
                    serviceUrl = customFilter.ApiUrl;
                else
                    serviceUrl = _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName);

                string bodyData;
                // The request body is the filter's CustomBody when it is non-blank, otherwise the
                // connection's ServiceName value.
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomBody))
                    bodyData = customFilter.CustomBody;
                else
                    bodyData = _query.SQLConnectionInfo.ServiceName;

                // Trigger data is created lazily and only when triggers need it; otherwise GetData
                // below receives null for triggerData.
                if (_isNeedGetTriggerData && _triggerData == null)
                    _triggerData = new ExecTriggerData();

                // The previous manager is released before a fresh one replaces it, so column data
                // from an earlier fetch is not carried into this one.
                if (_columnDataManager != null)
                    ReleaseColumnDataObj();

                _columnDataManager = new ColumnDataManager(_query.MappingInfo, selectColumnNames) { Query = _query };

                // ApiHelper.GetData receives ParseAPIData as the per-record parser and a lambda
                // that forwards its messages with their log type into the query log.
                // Authentication, file-reading and formatting settings all come from
                // SQLConnectionInfo.
                List<RowInfo> rowInfos = ApiHelper.GetData<RowInfo>(this, _columnDataManager, callback,
                    serviceUrl,
                    _query.SQLConnectionInfo.ApiGetTokenAddress,
                    _query.SQLConnectionInfo.CustomApiHeaderList,
                    bodyData,
                    _query.SQLConnectionInfo.UserName,
                    _query.SQLConnectionInfo.PassWord,
                    _query.SQLConnectionInfo.ApiUserNameField,
                    _query.SQLConnectionInfo.ApiPasswordField,
                    _query.SQLConnectionInfo.SortFileBy,
                    _query.SQLConnectionInfo.FileEncoding,
                    _query.SQLConnectionInfo.Delimiter,
                    _query.SQLConnectionInfo.DatabaseName,
                    _query.SQLConnectionInfo.FormatApiResponseDataFunction,
                    ParseAPIData,
                    (string msg, LogTypeEnum logType) =>
                    {
                        _query.AddLog(LogItem.Log(msg, logType));
                    },
                    needReturnData: false,
                    triggerData: _isNeedGetTriggerData ? _triggerData : null
                    );

                // An empty result is reported as null when a callback was supplied, and as an
                // empty list otherwise, so callers can tell the two modes apart.
                if (rowInfos == null || rowInfos.Count == 0) return callback != null ? null : new List<RowInfo>();

                // Rows are grouped starting at offset 0 with this service as context, and a null
                // grouping result is normalized to an empty list.
                rowInfos = GroupSqlRowData(rowInfos, 0, this);
                if (rowInfos == null)
                    return new List<RowInfo>();

                return rowInfos;
            }
            catch (Exception ex)
            {
                // Every failure is absorbed here: it is logged, the trigger handlers run, and an
                // empty list comes back. Callers must check _getSyncDataFailed to tell a failure
                // from an empty source.
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error(ex));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                else if (_hasTriggerCatchDataErr)
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                return new List<RowInfo>();
            }
        }

        /// <summary>
        /// Builds one RowInfo from a single API record, with one ColumnDataObj per base column plus
        /// a trailing row-index column. With 3 base columns the array has length 4: slots 0 to 2
        /// hold the columns and slot 3 holds the row index.
        /// </summary>
        private RowInfo ParseAPIData(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager)
        {
            RowInfo rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short colInfoIdx = 0;
            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                // A fresh ColumnDataObj wraps the shared base definition, so each row keeps its
                // own values while D still points at the common column settings.
                ColumnDataObj columnData = new ColumnDataObj(baseColumnData);
                MappingColumnInfo columnInfo = _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];

                try
                {
                    // Custom columns, and fields absent from the record, are not converted here
                    // and keep whatever value ColumnDataObj starts with.
                    if (!columnInfo.IsCustomColumn && ApiHelper.ContainsField(dict, columnInfo.SQLColumnName))
                    {
                        columnData.SQLDataValue = GetApiDataValue(ApiHelper.GetFieldValue(dict, columnInfo.SQLColumnName), columnInfo);
                    }

                    // The required-field check runs after conversion, so a nullable conversion
                    // that produced null, or an empty string, fails the row for an insert-not-null
                    // column.
                    if (!columnInfo.IsCustomColumn && columnData.D.IsInsertNotNullChecked)
                    {
                        if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {columnData.D.SQLColumnName} is required");
                        }
                    }

                    // These flags are raised if any column in the row needs a converter, insert or
                    // update, and they stay set once raised.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnData.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (columnData.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // The row is flagged rather than dropped. Messages accumulate one per line,
                    // starting with the first error, and prefer the inner exception's message when
                    // one exists.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    else
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    _query.AddLog(LogItem.Error(ex, $"Error at field {columnInfo.SelectedFieldItemText}[{columnInfo.Index}]"));
                };
                // The column is stored even after an error, so every slot is filled and the index
                // stays aligned with BaseColumnData.
                rowInfo.ColumnDatas[colInfoIdx] = columnData;
                colInfoIdx++;
            }
            // After the loop colInfoIdx equals BaseColumnData.Length, which is the extra slot
            // reserved by the constructor for the row index.
            rowInfo.ColumnDatas[colInfoIdx] = RowInfoHelper.CreateRowIndexColumn(rowIndex);

            return rowInfo;
        }

        /// <summary>
        /// Maps a logical column key through SupportColumnsIndex to a physical cell position and
        /// returns the trimmed text. For example, key 5 mapped to position 2 with the cell "  42 "
        /// gives "42". It returns defaultValue for an unmapped key, a position past the end, a null
        /// cell, or whitespace-only text.
        /// </summary>
        private string GetStringColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
                return defaultValue;
            int columnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (columnIndex >= row.CellValues.Length) return defaultValue;
            if (row.CellValues[columnIndex] == null) return defaultValue;
            string value = row.CellValues[columnIndex].ToString().Trim();
            if (string.IsNullOrEmpty(value)) return defaultValue;
            return value;
        }

        /// <summary>
        /// This overload applies the same lookup and fallbacks as the ExcelRow overload, but reads
        /// from MyDataRow.ItemArray.
        /// </summary>
        private string GetStringColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
                return defaultValue;
            int columnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (columnIndex >= row.ItemArray.Length) return defaultValue;
            if (row.ItemArray[columnIndex] == null) return defaultValue;
            string value = row.ItemArray[columnIndex].ToString().Trim();
            if (string.IsNullOrEmpty(value)) return defaultValue;
            return value;
        }

        /// <summary>
        /// Rebuilds selectColumnNames and returns the names joined by commas in the connection's
        /// column syntax. The set is a SortedSet, so duplicates collapse and the names come out in
        /// sorted order. It throws when no column qualifies.
        /// </summary>
        private string GetSelectColumn()
        {
            selectColumnNames = new SortedSet<string>();
            // When the custom WHERE text contains JOIN in any letter case, each name is rendered
            // together with the table name.
            bool addBracket = !string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery) && _query.InsertAndUpdateInfo.CustomWhereQuery.ToUpper().Contains("JOIN");
            // Non-Data queries select the order column (when one is used) plus the checked,
            // non-custom columns, including those reached through sub-query converters. Data
            // queries take every mapped column whether or not it is checked.
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                    selectColumnNames.Add(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                foreach (var column in _query.MappingInfo.MappingColumnInfos)
                {
                    GetSelectColumn(column);
                }
            }
            else
            {
                selectColumnNames = new SortedSet<string>();
                foreach (var column in _query.MappingInfo.MappingColumnInfos)
                {
                    selectColumnNames.Add(column.SQLColumnName);
                }
            }

            if (selectColumnNames.Count == 0)
                throw new Exception("Get select column fail");
            string selectCl = "";
            foreach (string item in selectColumnNames)
            {
                if (addBracket)
                    selectCl += _query.SQLConnectionInfo.GetSyntaxColumnName(item, _query.SQLConnectionInfo.TableName) + ",";
                else
                    selectCl += _query.SQLConnectionInfo.GetSyntaxColumnName(item) + ",";
            }
            // The trailing comma is dropped: two names a and b produce their syntax forms joined
            // as "a,b". The set was verified to be non-empty above, so Substring never receives a
            // negative length.
            return selectCl.Substring(0, selectCl.Length - 1);
        }

        /// <summary>
        /// Adds one checked, non-custom column. When that column's converter is a SubQuery whose
        /// target is a Sub-type query on an equal connection, it also adds that sub-query's order
        /// column and recurses into its columns, so nested sub-queries contribute to the same set.
        /// </summary>
        private void GetSelectColumn(MappingColumnInfo column)
        {
            if (!column.IsChecked || column.IsCustomColumn)
                return;
            selectColumnNames.Add(column.SQLColumnName);
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery.Query.QueryType == QueryTypeEnum.Sub && subQuery.SQLConnectionInfo.IsEqual(_query.SQLConnectionInfo))
                    {
                        if (!subQuery.InsertAndUpdateInfo.IsNoneOrderColumn)
                            selectColumnNames.Add(subQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                        foreach (var subColumn in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            GetSelectColumn(subColumn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the format literal from the first DateTime.ParseExact call in the order
        /// column's converter code, falling back to "yyyy-MM-dd HH:mm:ss". For example, with
        /// content DateTime.ParseExact(v, "dd/MM/yyyy", c) the first quote after the call is found,
        /// the next quote closes it, and "dd/MM/yyyy" is returned.
        /// </summary>
        private string FindDateTimeFormatFromConverter()
        {
            if (!_query.InsertAndUpdateInfo.OrderColumnSelected.EnableConverter) return "yyyy-MM-dd HH:mm:ss";
            int indx = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("DateTime.ParseExact(");
            if (indx == -1) return "yyyy-MM-dd HH:mm:ss";
            indx = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", indx);
            if (indx == -1) return "yyyy-MM-dd HH:mm:ss";
            // The closing quote is searched from two characters past the opening quote.
            var indx2 = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", indx + 2);
            if (indx2 == -1) return "yyyy-MM-dd HH:mm:ss";
            return _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.Substring(indx + 1, indx2 - indx - 1);
        }

        /// <summary>
        /// Returns the custom ORDER text only when that option is visible and the text is
        /// non-blank; otherwise it returns null.
        /// </summary>
        private string GetCustomOrderColumn()
        {
            if (!_query.InsertAndUpdateInfo.IsVisibleCustomOrderQuery || string.IsNullOrWhiteSpace(_query.InsertAndUpdateInfo.CustomOrderQuery))
                return null;
            return _query.InsertAndUpdateInfo.CustomOrderQuery;
        }

        /// <summary>
        /// Runs on the sub-query's service and finds the sub-query row that matches the parent row
        /// held in parentQuery._parentSQLData. When the main and sub connections compare equal, the
        /// row is built directly from the parent data. Data queries return null. Other queries load
        /// the sub-query rows and search them, throwing with the accumulated condition text when
        /// nothing matches.
        /// </summary>
        private RowInfo GetSQLDataByConditionFilter(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid runSubQuerySessionId, ColumnDataManager columnDataManager)
        {
            if (parentQuery._query.SQLConnectionInfo.IsEqualMainSubQuery(_query.SQLConnectionInfo))
            {
                return RowInfoHelper.Create(parentQuery._parentSQLData, _query, parentQuery._oneToManySubQueryId, columnDataManager);
            }
            if (_query.Query.QueryType == QueryTypeEnum.Data)
            {
                return null;
            }
            var allSqlData = LoadAllSubQueryData(columnInfo, runSubQuerySessionId, parentQuery);

            // The SQL, API, CSV and MongoDB cases all use the same in-memory search over the
            // loaded rows; any other server type falls through and returns null.
            switch (_query.SQLConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                case (int)ServerTypeEnum.MySQL:
                case (int)ServerTypeEnum.Oracle:
                    {
                        string queryText = "";
                        var rowInfo = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                        // The trailing ", " left by the last condition is cut, so "Id = 5, "
                        // becomes "Id = 5" in the error text.
                        if (queryText.Length > 0) queryText = queryText.Substring(0, queryText.Length - 2);
                        if (rowInfo == null)
                        {
                            throw new Exception("Not found sub query data WHERE " + queryText);
                        }
                        return rowInfo;
                    }
                case (int)ServerTypeEnum.API:
                    {
                        string queryText = "";
                        var rowInfo = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                        if (queryText.Length > 0) queryText = queryText.Substring(0, queryText.Length - 2);
                        if (rowInfo == null)
                        {
                            throw new Exception("Not found sub query data WHERE " + queryText);
                        }
                        return rowInfo;
                    }
                case (int)ServerTypeEnum.CSV:
                case (int)ServerTypeEnum.MongoDB:
                    {
                        string queryText = "";
                        var rowInfo = GetCFromAllSQLData(0, parentQuery, columnInfo, allSqlData, ref queryText);
                        if (queryText.Length > 0) queryText = queryText.Substring(0, queryText.Length - 2);
                        if (rowInfo == null)
                        {
                            throw new Exception("Not found sub query data WHERE " + queryText);
                        }
                        return rowInfo;
                    }
            }
            return null;
        }

        /// <summary>
        /// Evaluates the condition filter at conditionFilterIndex. The left column is found in the
        /// parent mapping by Index, and its value is read from the parent row's checked column with
        /// the same display text. The right column comes from this query's mapping. UseMongoValue
        /// switches the compared value from SQLDataValue to OldMongoDataValue. Every call appends
        /// "name = value, " to queryText for the error message.
        /// </summary>
        private RowInfo GetCFromAllSQLData(int conditionFilterIndex, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, List<RowInfo> allSqlData, ref string queryText)
        {
            ConditionFilterInfo currentConditonFilter = columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex];
            var leftClName = parentQuery._query.MappingInfo.MappingColumnInfos.Find(x => x.Index == currentConditonFilter.ConditionLeftSelectedValue);
            if (leftClName == null)
                throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
            var leftClData = Array.Find(parentQuery._parentSQLData.ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == leftClName.SelectedFieldItemText);
            // The left value must exist and be non-empty for the mode in use. Only one of the two
            // checks applies, because they test opposite values of UseMongoValue.
            if (!columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftClData == null || leftClData.SQLDataValue == null || leftClData.SQLDataValue.ToString() == "")
                    throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
            }

            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftClData == null || leftClData.OldMongoDataValue == null || leftClData.OldMongoDataValue.ToString() == "")
                    throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, left column null or empty");
            }

            var rightClName = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == currentConditonFilter.ConditionRightSelectedValue);
            if (rightClName == null)
                throw new Exception($"Condition Filter field {columnInfo.SelectedFieldItemText} fail, right column null");

            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                queryText += rightClName.SelectedFieldItemText + " = " + leftClData.OldMongoDataValue.ToString() + ", ";
                foreach (var subQueryRowData in allSqlData)
                {
                    var val = subQueryRowData.GetSQLColumnValue(rightClName.SQLColumnName);
                    // Equals here compares boxed objects, so both the type and the value must
                    // match: a boxed int 5 does not equal a boxed long 5, and a string "5" does
                    // not equal either.
                    if (val != null && val.Equals(leftClData.OldMongoDataValue))
                    {
                        // On a match, the row is returned when this is the last filter, or when
                        // the next filter's operator index is 1. Otherwise the next filter is
                        // evaluated recursively. For example, with two filters where the second
                        // has operator index 1, the first match of filter 0 is returned.
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                            return subQueryRowData;

                        if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == 1)
                            return subQueryRowData;
                        else
                            return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData, ref queryText);
                    }
                }
            }
            else
            {
                // The SQL-value path writes the column's SQLColumnName into queryText, whereas the
                // Mongo path above writes the display text SelectedFieldItemText.
                queryText += rightClName.SQLColumnName + " = " + leftClData.SQLDataValue.ToString() + ", ";
                foreach (var subQueryRowData in allSqlData)
                {
                    var val = subQueryRowData.GetSQLColumnValue(rightClName.SQLColumnName);
                    if (val != null && val.Equals(leftClData.SQLDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                            return subQueryRowData;

                        if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == 1)
                            return subQueryRowData;
                        else
                            return GetCFromAllSQLData(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData, ref queryText);
                    }
                }
            }
            // Reached when no row matches the current filter; GetSQLDataByConditionFilter turns
            // this null into a "Not found sub query data" exception.
            return null;
        }

        /// <summary>
        /// Chooses the loader by the sub-query's server type, and any type not listed throws.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer
                || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL
                || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
                return LoadAllSubQuerySQLData(columnInfo, runSubQuerySessionId, parentQuery);
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
                return LoadAllSubQueryApiData(columnInfo, runSubQuerySessionId, parentQuery);
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
                return LoadAllSubQueryMongoData(columnInfo, runSubQuerySessionId, parentQuery);
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                return LoadAllSubQueryCSVData2(columnInfo, runSubQuerySessionId, parentQuery);
            else throw new Exception("source server type not support one to many data");
        }

        /// <summary>
        /// Loads the CSV sub-query rows, keyed by the column's display text and the run's session
        /// id. The first sight of a key records Guid.Empty, so a reload is triggered unless the
        /// session matches and rows are already cached under that key. It returns null when the
        /// file yields no rows, and folder sync is rejected before any reading.
        /// </summary>
        private List<RowInfo> LoadAllSubQueryCSVData2(MappingColumnInfo columnInfo, Guid runSubQuerySessionId, QueryServiceInfomation parentQuery)
        {
            bool needGetData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            // A different runSubQuerySessionId marks the cached rows as stale, so each new
            // sub-query run reads the file again.
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
                needGetData = true;
            if (!needGetData)
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            if (_query.SQLConnectionInfo.IsFolderSync)
                throw new Exception("Sub query CSV not support sync from folder");
            var rowInfos = ReadCSVFileData(parentQuery, null, null);
            if (rowInfos == null || rowInfos.Count == 0)
                return null;
            // The session id is recorded only after a successful read with rows, so an empty read
            // leaves the stored id unchanged.
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            else
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            return rowInfos;
        }
    }
}
