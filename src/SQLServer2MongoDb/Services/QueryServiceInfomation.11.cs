/*
 * Works out the MongoDB value for each mapped column of a row from its converter settings, in a
 * phase before the row's Mongo values exist and a phase after. GetMongoDataValueBefore runs
 * converters that work on SQL values. ExecuteRowAfter and its locked variant run converters marked
 * UseMongoValue for each checked mapped column, and pass them a dictionary of the row's current
 * Mongo values, any multi-record data and an insert flag. Sub-query converters first run the
 * referenced query through QueryService with _parentSQLData set to the row, then read the result
 * from the column's SubQueryMongoData and keep it on the row as LastSubQueryMongoData.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public partial class RowInfo
        {
            public List<RowInfo> SubRowInfos = null;
            public object GroupValue;
            public object GroupValue2;
            public ColumnDataObj[] ColumnDatas;

            public string MongoId;

            public bool HasColumnConverter = false;
            
            public bool HasUpdateField = false;
            public bool HasInsertField = false;
            public bool IsError = false;
            public string ErrorMsg = null;

            /// <summary>
            /// Passed as the row argument to every converter call in this file.
            /// </summary>
            public dynamic SQLServerRowData = null;
            /// <summary>
            /// Set only after a sub-query converter returns data; IsInsertLastSubQuery reads its
            /// __saveStatus entry.
            /// </summary>
            public dynamic LastSubQueryMongoData = null;
            public bool IsNeedUpdateDelted = false;
            /// <summary>
            /// A List&lt;BsonDocument&gt; or DataTable here reaches after-converters under the
            /// "multiRecords" key; any other non-null type reaches them as an empty list.
            /// </summary>
            public object MultiRowData = null;

            public uint _RowId;

            /// <summary>
            /// Returns false only when the last sub-query data is a dictionary whose __saveStatus
            /// is Update; null data, non-dictionary data or a missing key all count as an insert.
            /// </summary>
            public bool IsInsertLastSubQuery() {
                if(LastSubQueryMongoData == null)
                {
                    return true;
                }
                IDictionary<string, object> mongoData = LastSubQueryMongoData as IDictionary<string, object>;
                if(mongoData != null)
                {
                    if(mongoData.ContainsKey("__saveStatus") && (SaveStatusEnum)mongoData["__saveStatus"] == SaveStatusEnum.Update)
                    {
                        return false;
                    }

                }
                return true;
            }
        }



        /// <summary>
        /// Runs only when the converter is enabled and UseMongoValue is false; otherwise the SQL
        /// value is returned unchanged. A custom column of SubQuery type takes the plain converter
        /// path. No convert dictionary is passed (null) because Mongo values are not built yet.
        /// </summary>
        private object GetMongoDataValueBefore(MappingColumnInfo columnInfo,
            RowInfo rowInfo,
            ColumnDataObj columnData)
        {
            if (columnInfo.EnableConverter && (!columnInfo.ConverterFunction.UseMongoValue))
            {
                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && (!columnInfo.IsCustomColumn))
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }
                    // Set before RunSubQuery, which receives this instance along with the column.
                    this._parentSQLData = rowInfo;

                    // Cleared so that a result left over from an earlier row cannot pass the null
                    // check below, which is the only sign of failure.
                    columnInfo.SubQueryMongoData = null;
                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId, selectColumnNames);

                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        // A failed sub-query is logged and yields null rather than throwing; only
                        // a missing query definition throws.
                        return null;
                    }

                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;

                    // The converter gets the target collection if there is one, otherwise the
                    // destination server's source connection, otherwise null.
                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection != null ? _mongoDbCollection : (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null),
                            _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);

                }
                else
                {
                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection != null ? _mongoDbCollection : (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null),
                            _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, this);
                }
            }
            return columnData.SQLDataValue;
        }


        /// <summary>
        /// Skips rows already flagged as errors and whole queries of type Data. A MappingColumnIdx
        /// of -1 marks an unmapped column.
        /// </summary>
        private void ExecuteRowAfter(RowInfo rowInfo, bool isInsert)
        {


            if (rowInfo.IsError) { return; }


            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj columnData in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (mappingColumnInfo != null && mappingColumnInfo.IsChecked)
                    {
                        var mongoValue = GetMongoDataValueAfter(mappingColumnInfo, columnData, rowInfo, isInsert);
                        // A null result keeps the existing MongoDataValue, so an after-converter
                        // can never clear a value.
                        if (mongoValue != null)
                        {
                            columnData.MongoDataValue = mongoValue;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same pass as ExecuteRowAfter, but each converter call and assignment runs under
        /// _lockMultiThread. Threads handling different rows share the MappingColumnInfo objects,
        /// including SubQueryMongoData, which is cleared, filled and read within one call.
        /// </summary>
        private void ExecuteRowAfterAsync(RowInfo rowInfo, bool isInsert)
        {
            if (rowInfo.IsError) { return; }


            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj columnData in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                    if (mappingColumnInfo != null && mappingColumnInfo.IsChecked)
                    {
                        lock (_lockMultiThread)
                        {
                            var mongoValue = GetMongoDataValueAfter(mappingColumnInfo, columnData, rowInfo, isInsert);
                            if (mongoValue != null)
                            {
                                columnData.MongoDataValue = mongoValue;
                            }
                        }
                        
                    }
                }
            }
        }


        /// <summary>
        /// Returns null unless the converter is enabled with UseMongoValue set, and callers take
        /// null to mean the current value stays.
        /// </summary>
        private object GetMongoDataValueAfter(MappingColumnInfo columnInfo,
            ColumnDataObj columnData,
            RowInfo rowInfo, bool isInsert)
        {
            if (columnInfo.EnableConverter && (columnInfo.ConverterFunction.UseMongoValue))
            {
                Dictionary<string,object> convertDict = new Dictionary<string, object>();
                foreach (var rowColumnData in rowInfo.ColumnDatas)
                {
                    // Uses OldMongoDataValue when the new value is null or the column is custom.
                    // For example, a column "A" with MongoDataValue 5 gives convertDict["A"] = 5,
                    // while a custom column gives its old value whatever its new one is. Two
                    // checked columns with the same text make Add throw.
                    if(rowColumnData.D.IsChecked)
                        convertDict.Add(rowColumnData.D.SelectedFieldItemText, rowColumnData.MongoDataValue == null || rowColumnData.D.IsCustomColumn ? rowColumnData.OldMongoDataValue : rowColumnData.MongoDataValue);
                }
                if (rowInfo.MultiRowData != null)
                {
                    convertDict.Add("multiRecords", ConvertMultiRecordDataToDict(rowInfo.MultiRowData));
                }
                // Lets the converter script tell an insert from an update.
                convertDict.Add("__is_insert", isInsert);


                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && (!columnInfo.IsCustomColumn))
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }

                    columnInfo.SubQueryMongoData = null;
                    // Unlike the before-phase, the dictionary of current Mongo values is also
                    // passed to the converter.
                    this._parentSQLData = rowInfo;

                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId, selectColumnNames);

                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }
                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;

                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection != null ? _mongoDbCollection : (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null),
                            _extParam, _query, columnInfo, columnData, convertDict, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);

                }
                else
                {
                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection != null ? _mongoDbCollection : (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null),
                            _extParam, _query, columnInfo, columnData, convertDict, rowInfo.SQLServerRowData, this);

                }
            }

            return null;
        }


        /// <summary>
        /// Flattens multi-record data into one dictionary per record and returns an empty list for
        /// an unrecognised type.
        /// </summary>
        private List<Dictionary<string, object>> ConvertMultiRecordDataToDict(object multiRecordData)
        {
            List<Dictionary<string, object>> rs = new List<Dictionary<string, object>>();
            if(multiRecordData is List<BsonDocument>)
            {
                foreach(BsonDocument doc in (List<BsonDocument>)multiRecordData)
                {
                    // Documents with no elements add no record.
                    if (doc.ElementCount == 0) continue;
                    Dictionary<string,object> recordData = new Dictionary<string,object>();
                    foreach(var e in doc.Elements)
                    {
                        // If a document repeats an element name, the first value is kept.
                        if (!recordData.ContainsKey(e.Name))
                        {
                            // Converts each BsonValue to its plain .NET equivalent so scripts get
                            // ordinary objects.
                            recordData.Add(e.Name, MongoDB.Bson.BsonTypeMapper.MapToDotNetValue(e.Value));
                        }
                    }
                    // Records that end up with no fields are left out, so the list can be shorter
                    // than the source.
                    if(recordData.Count > 0)
                    {
                        rs.Add(recordData);
                    }
                }
            } else if(multiRecordData is DataTable)
            {
                foreach(DataRow row in ((DataTable)multiRecordData).Rows)
                {
                    Dictionary<string, object> recordData = new Dictionary<string, object>();
                    // Each column name maps to the row's value for that column.
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        object val = row[col.ColumnName];
                        if (val == null) continue; //SqlServer sẽ trả về DBNull.Value
                        if (!recordData.ContainsKey(col.ColumnName))
                        {
                            recordData.Add(col.ColumnName, val);
                        }

                    }
                    if (recordData.Count > 0)
                    {
                        rs.Add(recordData);
                    }
                }
            }

            return rs;
        }
    }
}
