/*
 * Reads destination records for data-integrity checks, reads selected source columns for delete
 * handling, saves synced rows by destination type, and starts follow-up queries after a run.
 * GetDataIntegrity builds a filtered read on MongoDB, SQL Server or MySQL and passes the result to
 * ParseMongoDataList or ParseSQLDataList, which key values by mapped SQL column name.
 * SaveToDestDataServer routes each row to a saver; the CSV and Excel savers buffer rows in
 * ExportDataValues and advance LastOrderValue. RunGroupQueryAfter hands group chaining to a
 * background thread guarded by a shared set of waiting group ids, while Stop waits on the
 * _isSyncing flag.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Data;
using MySql.Data.MySqlClient;
using Oracle.DataAccess.Client;
using System.Net.Http;
using System.Security.Policy;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System.Diagnostics.Eventing.Reader;
using ObdeNix.Common;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// GetDataIntegrity
        /// </summary>
        /// <returns></returns>
        private List<MongoDataValueCls> GetDataIntegrity(DestDataServer mongoDb)
        {
            // Chooses the read by destination server type: 5 reads MongoDB, 0 SQL Server and 6
            // MySQL, and any other type returns null without reading. Every branch also returns
            // null, not an empty list, when nothing is read or nothing survives parsing, so
            // callers must test for null rather than for an empty result.
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case 5: // mongoDb
                    {
                        var mongoDbCollection = mongoDb._mongoDbCollection;

                        // The MongoDB branch asks for the filter with a bool argument, while the
                        // SQL branches below pass 1 and turn the prefixed keys they get back into
                        // WHERE conditions themselves.
                        var mongoIntergrityFilter = _query.Query.DataIntegrity.GetQueryFilter(true);
                        var selecFields = _query.Query.DataIntegrity.GetSelectFields(_query);
                        // _id is appended so each document can be paired with its id;
                        // ParseMongoDataList removes it from this same list again before reading
                        // values, so it is never stored as a mapped value.
                        if (!selecFields.Contains("_id"))
                        {
                            selecFields.Add("_id");
                        }

                        var allMongoDataItems = mongoDbCollection.Find(this, mongoIntergrityFilter, selecFields);
                        if (allMongoDataItems.Count == 0)
                        {
                            return null;
                        }
                        _query.AddLog(LogItem.Success("Get success {0} documents on mongodb...", allMongoDataItems.Count));

                        var parssAllMongoDataItems = ParseMongoDataList(allMongoDataItems, selecFields);
                        if (parssAllMongoDataItems.Count == 0)
                        {
                            return null;
                        }

                        return parssAllMongoDataItems;

                    }
                case 0: // sqlserver
                    {
                        // Here the filter comes back as key/value pairs whose keys carry an
                        // operator prefix in front of the column name; the loop below turns each
                        // recognised pair into one parameterized condition.
                        var mongoIntergrityFilter = _query.Query.DataIntegrity.GetQueryFilter(1);
                        var selecFields = _query.Query.DataIntegrity.GetSelectFields(_query);
                        // The key column is added so every row carries the value that
                        // ParseSQLDataList later stores as MongoId.
                        if (!selecFields.Contains(mongoDb.KeyColumn))
                        {
                            selecFields.Add(mongoDb.KeyColumn);
                        }

                        var sqlParameters = new Dictionary<string, object>();
                        var whereSqlText = "";

                        // Worked example: {"_gte__3Updated": t, "_ne__3Deleted": true} yields "
                        // [Updated] >= @Updated, [Deleted] <> @Deleted," with parameters @Updated
                        // = t and @Deleted = true. Keys with no known prefix add nothing. A column
                        // may appear under only one prefix, because the parameter name comes from
                        // the column alone and Dictionary.Add throws ArgumentException on a
                        // repeated key.
                        foreach(var kv in mongoIntergrityFilter)
                        {
                            // The prefixes never shadow each other: "_gt__3" has an underscore
                            // where "_gte__3" has an "e", so a >= key does not match the > test,
                            // and the same holds for < and <=.
                            if (kv.Key.StartsWith("_gt__3"))
                            {
                                var realKey = kv.Key.Substring("_gt__3".Length);

                                whereSqlText += $" [{realKey}] > @{realKey},";
                                sqlParameters.Add("@" + realKey, kv.Value);
                            } else if (kv.Key.StartsWith("_lt__3")) {
                                var realKey = kv.Key.Substring("_lt__3".Length);

                                whereSqlText += $" [{realKey}] < @{realKey},";
                                sqlParameters.Add("@" + realKey, kv.Value);
                            } else if (kv.Key.StartsWith("_gte__3")) {
                                var realKey = kv.Key.Substring("_gte__3".Length);
                                whereSqlText += $" [{realKey}] >= @{realKey},";
                                sqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_lte__3"))
                            {
                                var realKey = kv.Key.Substring("_lte__3".Length);
                                whereSqlText += $" [{realKey}] <= @{realKey},";
                                sqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_ne__3"))
                            {
                                var realKey = kv.Key.Substring("_ne__3".Length);

                                // When AddFieldToCollection is on and DeletedField is not listed
                                // in NotNullColumns, the inequality is widened with OR IS NULL,
                                // because in SQL a NULL compared with <> is neither true nor false
                                // and such a row would otherwise be left out. The parentheses keep
                                // the OR inside its own condition once the parts are joined with
                                // AND.
                                if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                                {
                                    whereSqlText += $" ([{realKey}] <> @{realKey} OR [{realKey}] is NULL),";
                                }
                                else
                                {
                                    whereSqlText += $" [{realKey}] <> @{realKey},";
                                }
                                
                                sqlParameters.Add("@" + realKey, kv.Value);
                            }
                        }

                        // Builds a bracketed, comma-separated column list such as [Status],[Id];
                        // the trailing comma is cut after the loop, and an empty field list falls
                        // back to *.
                        var columnString = "";

                        foreach (var col in selecFields)
                        {
                            columnString += "[" + col + "],";
                            
                        }
                        if (columnString.Length > 0)
                        {
                            columnString = columnString.Substring(0, columnString.Length - 1);
                        } else {
                            columnString = "*";
                        }

                        if (whereSqlText.Length > 0)
                        {
                            // Removes the trailing comma left by the loop and joins the
                            // conditions with AND. When there are no conditions, no WHERE clause
                            // is emitted.
                            whereSqlText = whereSqlText.Substring(0, whereSqlText.Length - 1).Replace(",", " AND");
                        }

                        // The parameter dictionary is passed as null when the filter produced no
                        // conditions; the table name comes from CollectionName.
                        var sql = $"SELECT {columnString} from {_query.MongoDBConnectionInfo.CollectionName} {(whereSqlText.Length > 0 ? "WHERE " + whereSqlText : "")}";
                        var sqlTable = SQLServerHelper.GetDataTable(this, mongoDb._sqlConnection, sql, sqlParameters.Count > 0 ? sqlParameters : null);
                        if (sqlTable.Rows.Count == 0)
                        {
                            return null;
                        }
                        _query.AddLog(LogItem.Success("Get success {0} records on sql server...", sqlTable.Rows.Count));

                        // ParseSQLDataList drops the key column from selecFields when other fields
                        // remain, and may return fewer items than rows, since rows with no mapped
                        // non-null value are skipped.
                        var allSQLDataItems = ParseSQLDataList(sqlTable, selecFields, mongoDb);
                        if (allSQLDataItems.Count == 0)
                        {
                            return null;
                        }

                        return allSQLDataItems;
                    }
                case 6:
                    {
                        // Mirrors the SQL Server branch, differing only in backtick quoting for
                        // columns and the table name, and in reading through MySQLHelper with the
                        // destination's MySQL connection.
                        var mongoIntergrityFilter = _query.Query.DataIntegrity.GetQueryFilter(1);
                        var selecFields = _query.Query.DataIntegrity.GetSelectFields(_query);
                        if (!selecFields.Contains(mongoDb.KeyColumn))
                        {
                            selecFields.Add(mongoDb.KeyColumn);
                        }

                        var mysqlParameters = new Dictionary<string, object>();
                        var whereSqlText = "";

                        foreach (var kv in mongoIntergrityFilter)
                        {
                            if (kv.Key.StartsWith("_gt__3"))
                            {
                                var realKey = kv.Key.Substring("_gt__3".Length);

                                whereSqlText += $" `{realKey}` > @{realKey},";
                                mysqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_lt__3"))
                            {
                                var realKey = kv.Key.Substring("_lt__3".Length);

                                whereSqlText += $" `{realKey}` < @{realKey},";
                                mysqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_gte__3"))
                            {
                                var realKey = kv.Key.Substring("_gte__3".Length);
                                whereSqlText += $" `{realKey}` >= @{realKey},";
                                mysqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_lte__3"))
                            {
                                var realKey = kv.Key.Substring("_lte__3".Length);
                                whereSqlText += $" `{realKey}` <= @{realKey},";
                                mysqlParameters.Add("@" + realKey, kv.Value);
                            }
                            else if (kv.Key.StartsWith("_ne__3"))
                            {
                                var realKey = kv.Key.Substring("_ne__3".Length);

                                if (_query.Query.DataIntegrity.AddFieldToCollection && !mongoDb.NotNullColumns.Contains(_query.Query.DataIntegrity.DeletedField))
                                {
                                    whereSqlText += $" (`{realKey}` <> @{realKey} OR `{realKey}` is NULL),";
                                }
                                else
                                {
                                    whereSqlText += $" `{realKey}` <> @{realKey},";
                                }

                                mysqlParameters.Add("@" + realKey, kv.Value);
                            }
                        }

                        var columnString = "";

                        foreach (var col in selecFields)
                        {
                            columnString += "`" + col + "`,";

                        }
                        if (columnString.Length > 0)
                        {
                            columnString = columnString.Substring(0, columnString.Length - 1);
                        }
                        else
                        {
                            columnString = "*";
                        }

                        if (whereSqlText.Length > 0)
                        {
                            // Same trim-and-join as the SQL Server branch: " `A` > @A, `B` < @B,"
                            // becomes " `A` > @A AND `B` < @B".
                            whereSqlText = whereSqlText.Substring(0, whereSqlText.Length - 1).Replace(",", " AND");
                        }

                        var sql = $"SELECT {columnString} from `{_query.MongoDBConnectionInfo.CollectionName}` {(whereSqlText.Length > 0 ? "WHERE " + whereSqlText : "")}";
                        var mysqlTable = MySQLHelper.GetDataTable(this, mongoDb._mysqlConnection, sql, mysqlParameters.Count > 0 ? mysqlParameters : null);
                        if (mysqlTable.Rows.Count == 0)
                        {
                            return null;
                        }
                        _query.AddLog(LogItem.Success("Get success {0} records on mysql...", mysqlTable.Rows.Count));

                        var allMysqlDataItems = ParseSQLDataList(mysqlTable, selecFields, mongoDb);
                        if (allMysqlDataItems.Count == 0)
                        {
                            return null;
                        }

                        return allMysqlDataItems;
                    }
                default:
                    return null;
            }

        }

        /// <summary>
        /// AddTotalItemToTriggerData
        /// </summary>
        /// <param name="totalItems"></param>
        private void AddTotalItemToTriggerData(uint totalItems)
        {
            // Creates the trigger data and its ResponseDatas dictionary on first use, then sets
            // "totalItems" to the given count, overwriting any earlier value, so later calls in
            // the same run replace the count rather than add to it. The count is stored as a boxed
            // uint.
            if (_triggerData == null)
            {
                _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            if (!_triggerData.ResponseDatas.ContainsKey("totalItems"))
            {
                _triggerData.ResponseDatas.Add("totalItems", totalItems);
            }
            else
            {
                _triggerData.ResponseDatas["totalItems"] = totalItems;
            }
        }

        /// <summary>
        /// ParseMongoDataList
        /// </summary>
        /// <param name="items"></param>
        /// <param name="selectFields"></param>
        /// <returns></returns>
        private List<MongoDataValueCls> ParseMongoDataList(List<BsonDocument> items, List<string> selectFields)
        {
            // Removes _id from the caller's list, the same list GetDataIntegrity built, so it is
            // not matched as a value field below.
            selectFields.Remove("_id");
            var result = new List<MongoDataValueCls>();
            foreach (var item in items)
            {
                // Documents without an _id are skipped entirely.
                if (item.TryGetValue("_id", out var idValue))
                {
                    var vaCls = new MongoDataValueCls();
                    foreach (var fi in selectFields)
                    {
                        // Skips fi when MongoValues already holds a key equal to it; the keys
                        // added below are mapped SQL column names.
                        if (vaCls.MongoValues.ContainsKey(fi))
                        {
                            continue;
                        }

                        BsonValue bsonValue;
                        if (item.TryGetValue(fi, out bsonValue))
                        {
                            // Only fields mapped by a checked mapping column are kept. The value
                            // is stored under that column's SQLColumnName as the raw .NET value of
                            // the BSON value, and the first column stored becomes FirstValueKey.
                            var c = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == fi);
                            if (c != null)
                            {
                                vaCls.MongoValues.Add(c.SQLColumnName, bsonValue.RawValue);

                                if (vaCls.FirstValueKey == null)
                                {
                                    vaCls.FirstValueKey = c.SQLColumnName;
                                }
                            }
                        }
                    }


                    // Documents with no mapped value are left out. AsObjectId requires the _id to
                    // be an ObjectId; any other id type throws InvalidCastException.
                    if (vaCls.MongoValues.Count > 0)
                    {
                        vaCls.MongoId = idValue.AsObjectId;
                        result.Add(vaCls);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ParseSQLDataList
        /// </summary>
        /// <param name="selectFields"></param>
        /// <returns></returns>
        private List<MongoDataValueCls> ParseSQLDataList(DataTable dataTable, List<string> selectFields, DestDataServer destDataServer)
        {
            // The key column is removed only if other fields remain: with selectFields [Status,
            // Id] and key Id the list becomes [Status]; with [Id] alone it stays, so the key is
            // then also read as a value. The removal changes the caller's list.
            if (selectFields.Count > 1)
            {
                selectFields.Remove(destDataServer.KeyColumn);
            }
            var result = new List<MongoDataValueCls>();
            foreach (DataRow row in dataTable.Rows)
            {
                var vaCls = new MongoDataValueCls();
                foreach (var fi in selectFields)
                {
                    if (vaCls.MongoValues.ContainsKey(fi))
                    {
                        continue;
                    }

                    var c = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == fi);
                    if (c != null)
                    {
                        // NULL cells are skipped, so the column is absent from MongoValues rather
                        // than stored as null.
                        if (row[fi] == DBNull.Value)
                        {
                            continue;
                        }

                        // Non-null values are converted by GetSQLDataValueRow using the mapping
                        // column and destination, and stored under SQLColumnName.
                        vaCls.MongoValues.Add(c.SQLColumnName, GetSQLDataValueRow(row[fi], c, destDataServer));

                        if (vaCls.FirstValueKey == null)
                        {
                            vaCls.FirstValueKey = c.SQLColumnName;
                        }
                    }
                }


                // Rows with no mapped non-null value are dropped. The id is converted with
                // GetSQLDataValueRow only when the key column itself is mapped by a checked
                // column; otherwise the raw cell value, possibly DBNull, is used.
                if (vaCls.MongoValues.Count > 0)
                {
                    var ca = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == destDataServer.KeyColumn);
                    if (ca == null)
                    {
                        vaCls.MongoId = row[destDataServer.KeyColumn];
                    }
                    else
                    {
                        vaCls.MongoId = GetSQLDataValueRow(row[destDataServer.KeyColumn], ca, destDataServer);
                    }

                    result.Add(vaCls);
                }
            }
            return result;

        }

        /// <summary>
        /// GetDelSQLDataValue
        /// </summary>
        /// <returns></returns>
        private List<Dictionary<string, object>> GetDeleteSQLDataValue(Dictionary<string, object> selectColumns, ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
        {
            // Excel (2) and CSV (3) sources are read from the file with customFilter and converted
            // by ParseCSVExcelDeleteData; every other type is queried with SQL, where customFilter
            // is not used. Only the keys of selectColumns matter; their values are ignored.
            if (_query.SQLConnectionInfo.ServerType == 2) // Excel
            {
                var excelRows = ReadExcelFileData(this, customFilter, null, true);
                return ParseCSVExcelDeleteData(excelRows, selectColumns);
            } else if (_query.SQLConnectionInfo.ServerType == 3) { // CSV
                var csvRows = ReadCSVFileData(this, customFilter, null, true, false);
                return ParseCSVExcelDeleteData(csvRows, selectColumns);
            }

            // Builds the select list from each key quoted by GetSyntaxColumnName, cuts the
            // trailing comma and adds no WHERE clause, so every row of TableName is read. At least
            // one key is needed, since otherwise the cut removes the space after SELECT.
            var sql = "SELECT ";
            foreach (var sc in selectColumns)
            {
                sql += _query.SQLConnectionInfo.GetSyntaxColumnName(sc.Key) + ",";
            }
            sql = sql.Substring(0, sql.Length - 1);

            sql += " FROM " + _query.SQLConnectionInfo.TableName;

            List<Dictionary<string, object>> datas = null;
            // Type 0 reads through SQL Server and 6 through MySQL; any other type goes to the
            // Oracle helper. Each callback maps one reader row to a dictionary and ignores the
            // rCount argument.
            switch (_query.SQLConnectionInfo.ServerType)
            {
                case 0:
                    datas = SQLServerHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (dataReader, rCount) =>
                    {
                        return ParseDeleteSQLDataValue(dataReader, selectColumns);
                    }, 0, null);
                    break;
                case 6:
                    datas = MySQLHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (dataReader, rCount) =>
                    {
                        return ParseDeleteMySQLDataValue(dataReader, selectColumns);
                    }, 0, null);
                    break;
                default:
                    datas = OracleServerHelper.GetData(this, _query.SQLConnectionInfo, sql, null, (dataReader, rCount) =>
                    {
                        return ParseDeleteOracleDataValue(dataReader, selectColumns);
                    }, 0, null);
                    break;
            }

            return datas;

        }

        /// <summary>
        /// ParseDeleteSQLDataValue
        /// </summary>
        /// <param name="dataReader"></param>
        /// <returns></returns>
        private Dictionary<string, object> ParseDeleteSQLDataValue(SqlDataReader dataReader, Dictionary<string, object> selectColumns)
        {
            // Produces one dictionary per reader row keyed by the selectColumns keys, with DBNull
            // turned into null so callers see plain nulls.
            var data = new Dictionary<string, object>();

            foreach (var column in selectColumns)
            {
                data.Add(column.Key, dataReader[column.Key] != DBNull.Value ? dataReader[column.Key] : null);
            }

            return data;
        }
        /// <summary>
        /// ParseDeleteMySQLDataValue
        /// </summary>
        /// <param name="dataReader"></param>
        /// <returns></returns>
        private Dictionary<string, object> ParseDeleteMySQLDataValue(MySqlDataReader dataReader, Dictionary<string, object> selectColumns)
        {
            // Same mapping as ParseDeleteSQLDataValue, for a MySQL reader.
            var data = new Dictionary<string, object>();
            foreach (var column in selectColumns)
            {
                data.Add(column.Key, dataReader[column.Key] != DBNull.Value ? dataReader[column.Key] : null);
            }

            return data;
        }

        /// <summary>
        /// ParseDeleteOracleDataValue
        /// </summary>
        /// <param name="dataReader"></param>
        /// <param name="selectColumns"></param>
        /// <returns></returns>
        private Dictionary<string, object> ParseDeleteOracleDataValue(OracleDataReader dataReader, Dictionary<string, object> selectColumns)
        {
            // Same mapping as ParseDeleteSQLDataValue, for an Oracle reader.
            var data = new Dictionary<string, object>();
            foreach (var column in selectColumns)
            {
                data.Add(column.Key, dataReader[column.Key] != DBNull.Value ? dataReader[column.Key] : null);
            }

            return data;
        }

        /// <summary>
        /// ParseCSVExcelDeleteData
        /// </summary>
        /// <param name="csvRows"></param>
        /// <param name="selectColumns"></param>
        /// <returns></returns>
        private List<Dictionary<string, object>> ParseCSVExcelDeleteData(List<RowInfo> csvRows, Dictionary<string, object> selectColumns)
        {
            // A null row list from the file reader passes through as null. Each row keeps only
            // cells whose mapped SQLColumnName is a key of selectColumns, and rows with no such
            // cell are dropped, so the result can be shorter than csvRows.
            if (csvRows == null)
            {
                return null;
            }
            var result = new List<Dictionary<string, object>>();
            foreach (var row in csvRows)
            {
                var dicRow = new Dictionary<string, object>();
                foreach (var col in row.ColumnDatas)
                {
                    if (selectColumns.ContainsKey(col.D.SQLColumnName))
                    {
                        dicRow.Add(col.D.SQLColumnName, col.SQLDataValue);
                    }
                }

                if (dicRow.Count > 0)
                {
                    result.Add(dicRow);
                }
            }

            return result;
        }

        /// <summary>
        /// RunQueryAfter
        /// </summary>
        private void RunQueryAfter()
        {
            // Starts every tab whose RunAfterQueryId equals this query's Id, skipping tabs already
            // syncing or scheduled. RunAfterQueryCase decides which failure blocks the run: 1
            // skips when reading the source data failed, 2 when the sync failed, 3 when either
            // failed; any other case runs regardless.
            foreach (var tabView in Global.LayoutViewModel.QueryTabs)
            {
                if (tabView.IsSyncing || tabView.Query.IsEnableSchedule || tabView.Query.Schedule.Enable)
                {
                    continue;
                }

                if (tabView.Query.RunAfterQueryId == _query.Query.Id)
                {
                    if (this._getSyncDataFailed && tabView.Query.RunAfterQueryCase == 1)
                    {
                        continue;
                    }
                    if (this._syncDataFailed && tabView.Query.RunAfterQueryCase == 2)
                    {
                        continue;
                    }
                    if ((this._getSyncDataFailed || this._syncDataFailed) && tabView.Query.RunAfterQueryCase == 3)
                    {
                        continue;
                    }

                    // RunQueryAsync is not awaited, so every matching tab is started in turn
                    // without waiting for the previous one.
                    tabView.RunQueryAsync();
                }
            }
        }

        /// <summary>
        /// RunGroupQueryAfter
        /// </summary>
        private void RunGroupQueryAfter()
        {
            // A query without a group has nothing to chain.
            if (_query.Query.GroupId == null)
            {
                return;
            }

            List<Guid> runQueryListAfterGroupFinished = null;
            // The lock makes the check for an existing waiter and the registration of this group
            // one step, so at most one waiting thread exists per group id even when several group
            // members finish together.
            lock (QueryService.Instance.LockWaitGroupQuerysFinished)
            {
                if (QueryService.Instance.WaitGroupQuerysFinished.Contains(_query.Query.GroupId))
                {
                    return;
                }

                foreach (var tabView in Global.LayoutViewModel.QueryTabs)
                {
                    // The finishing query is excluded, and the same skip rules as RunQueryAfter
                    // apply, but the match compares RunAfterQueryId's string form with the
                    // GroupId.
                    if (tabView.Query.Id == _query.Query.Id)
                    {
                        continue;
                    }

                    if (tabView.IsSyncing || tabView.Query.IsEnableSchedule || tabView.Query.Schedule.Enable)
                    {
                        continue;
                    }

                    if (tabView.Query.RunAfterQueryId.ToString() == _query.Query.GroupId)
                    {
                        if (this._getSyncDataFailed && tabView.Query.RunAfterQueryCase == 1)
                        {
                            continue;
                        }
                        if (this._syncDataFailed && tabView.Query.RunAfterQueryCase == 2)
                        {
                            continue;
                        }
                        if ((this._getSyncDataFailed || this._syncDataFailed) && tabView.Query.RunAfterQueryCase == 3)
                        {
                            continue;
                        }


                        if (runQueryListAfterGroupFinished == null)
                        {
                            runQueryListAfterGroupFinished = new List<Guid>();
                        }
                        runQueryListAfterGroupFinished.Add(tabView.Query.Id);
                    }
                }
                // If no tab waits on this group, the group id is not registered and no thread is
                // started.
                if (runQueryListAfterGroupFinished == null)
                {
                    return;
                }

                QueryService.Instance.WaitGroupQuerysFinished.Add(_query.Query.GroupId);
            }

            // Started after the lock is released; the thread removes the group id again when it
            // ends.
            this.WaitGroupQuerysFinishedThread(_query.Query.GroupId, runQueryListAfterGroupFinished);
        }

        private void WaitGroupQuerysFinishedThread(string groupId, List<Guid> runQueryListAfterGroupFinished)
        {
            var myThread = new Thread(() =>
            {
                // 12 * 60 * 60 * 1000 = 43,200,000 ms, that is 12 hours, polled every 500 ms for
                // up to 86,400 checks. Once no tab of the group is syncing, each collected query
                // that is still found and still points at the group is started, and the loop ends.
                var timeOutMilisecond = 12 * 60 * 60 * 1000;
                while (timeOutMilisecond > 0)
                {
                    Thread.Sleep(500);
                    timeOutMilisecond -= 500;

                    if (!HasQueryOnGroupRunning(groupId))
                    {
                        foreach (var rId in runQueryListAfterGroupFinished)
                        {
                            var rQuery = Global.LayoutViewModel.FindQueryById(rId);
                            if (rQuery == null)
                            {
                                continue;
                            }
                            // RunAfterQueryId is checked again at start time, so a query whose
                            // setting changed during the wait is not run.
                            if (rQuery.Query.RunAfterQueryId.ToString() != groupId)
                            {
                                continue;
                            }
                            // RunQueryForce is queued through Util.DispatcherBeginInvoke instead
                            // of being called on this worker thread.
                            Util.Util.DispatcherBeginInvoke(() =>
                            {
                                rQuery.RunQueryForce();
                            });
                        }
                        break;
                    }
                }
                // The group id is released whether the group finished or the wait timed out, which
                // lets a later finish start a new waiter.
                lock (QueryService.Instance.LockWaitGroupQuerysFinished)
                {
                    QueryService.Instance.WaitGroupQuerysFinished.Remove(groupId);
                }

            })
            {
                // A background thread does not keep the process alive when the application exits.
                IsBackground = true
            };
            myThread.Start();
        }

        /// <summary>
        /// HasQueryOnGroupRunning
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        private bool HasQueryOnGroupRunning(string groupId)
        {
            // True as soon as any tab in the group has IsSyncing set; with no such tab the result
            // is false.
            foreach (var tabView in Global.LayoutViewModel.QueryTabs)
            {
                if (tabView.Query.GroupId == groupId && tabView.IsSyncing)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset()
        {
            // Drops the cached parent data, selected column names and last sub-query results and
            // empties both column dictionaries before calling Init, so Init runs on cleared state.
            this._parentSQLData = null;
            this.selectColumnNames = null;
            this._lastRunSubQueryData = null;
            this._lastRunSubQueryDyData = null;

            _columnSessionIdDict.Clear();
            _columnSQLDataDict.Clear();

            this.Init();
        }

        /// <summary>
        /// ResetAllSubQueryData
        /// </summary>
        private void ResetAllSubQueryData()
        {
            // Resets the sub-queries reachable from every mapping column first, then this service
            // itself.
            foreach (var column in this._query.MappingInfo.MappingColumnInfos)
            {
                ResetAllSubQueryData(column);
            }
            this.Reset();
        }

        /// <summary>
        /// Clears _isRunning under _lockCS, then polls _isSyncing every 10 ms inside the started
        /// task; the returned Task completes only once _isSyncing turns false, with no time limit.
        /// </summary>
        public Task Stop()
        {
            return Task.Factory.StartNew(() =>
            {
                lock (_lockCS)
                {
                    _isRunning = false;
                }
                while (_isSyncing)
                {
                    Thread.Sleep(10);
                }
            });
        }

        /// <summary>
        /// ResetAllSubQueryData
        /// </summary>
        /// <param name="column"></param>
        private void ResetAllSubQueryData(MappingColumnInfo column)
        {
            // Only checked, non-custom columns whose enabled converter is of type SubQuery, with a
            // non-empty SubQueryId that resolves to a query, are followed.
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            if (!column.EnableConverter || column.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
            {
                return;
            }

            var subQueryId = column.ConverterFunction.SubQueryId;
            if (subQueryId == Guid.Empty)
            {
                return;
            }

            var subQuery = Global.LayoutViewModel.FindQueryById(subQueryId);
            if (subQuery == null)
            {
                return;
            }

            // Each sub-query is reset through QueryService, then its own sub-query columns are
            // followed recursively, so the whole chain beneath this query is reset.
            QueryService.Instance.Reset(subQuery);

            foreach (var subColumn in subQuery.MappingInfo.MappingColumnInfos)
            {
                ResetAllSubQueryData(subColumn);
            }
        }

        /// <summary>
        /// SetSyncingAllSubQuery
        /// </summary>
        /// <param name="isSyncing"></param>
        private void SetSyncingAllSubQuery(bool isSyncing)
        {
            // Sets IsSyncing on each sub-query reachable from this query's mapping columns.
            foreach (var column in this._query.MappingInfo.MappingColumnInfos)
            {
                RunningAllSubQuery(column, isSyncing);
            }
        }

        /// <summary>
        /// RunningAllSubQuery
        /// </summary>
        /// <param name="column"></param>
        /// <param name="isSyncing"></param>
        private void RunningAllSubQuery(MappingColumnInfo column, bool isSyncing)
        {
            // Same column filter as ResetAllSubQueryData(column).
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            if (!column.EnableConverter || column.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
            {
                return;
            }

            var subQueryId = column.ConverterFunction.SubQueryId;
            if (subQueryId == Guid.Empty)
            {
                return;
            }

            var subQuery = Global.LayoutViewModel.FindQueryById(subQueryId);
            if (subQuery == null)
            {
                return;
            }
            // Main queries used as sub-queries keep their own syncing state. Recursion also stops
            // here, so their sub-queries are not flagged either.
            if (subQuery.Query.QueryType == QueryTypeEnum.Main)
            {
                return;
            }

            // set syncing
            subQuery.IsSyncing = isSyncing;
            foreach (var subColumn in subQuery.MappingInfo.MappingColumnInfos)
            {
                RunningAllSubQuery(subColumn, isSyncing);
            }
        }

        /// <summary>
        /// ExecuteTriggerEachItem
        /// </summary>
        /// <param name="row"></param>
        private void ExecuteTriggerEachItem(RowInfo row, bool isInsert)
        {
            // While a file is being synced its path is stored under "importFilePath" in the
            // trigger data, created on first use; when no file path is set, the key keeps any
            // earlier value.
            if (_currentSyncingFilePath != null)
            {
                if (_triggerData == null)
                {
                    _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
                }
                if (_triggerData.ResponseDatas == null)
                {
                    _triggerData.ResponseDatas = new Dictionary<string, object>();
                }

                if (!_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                {
                    _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                }
                else
                {
                    _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                }
            }

            // _RowId carries the insert flag into the trigger: 1 for an insert, 0 otherwise. It is
            // written on the row before ExecuteEachItem runs.
            row._RowId = isInsert ? 1u : 0u;

            _query.Query.Trigger.ExecuteEachItem(_query, this, row, _triggerData);

        }

        /// <summary>
        /// SaveToDestDataServer
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private SaveStatusEnum SaveToDestDataServer(RowInfo row, DestDataServer destDataServer)
        {
            // Any destination type not listed is logged and returns Error without saving; the CSV
            // and Excel savers only buffer the row.
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case 5: // mongoDb 
                    return SaveToMongo(row, destDataServer);
                case 0: // sqlserver
                    return SaveToSQLServer(row, destDataServer);
                case 6: // mysql
                    return SaveToMySqLServer(row, destDataServer);
                case 3: // csv
                    return SaveToExportCSVData(row, destDataServer);
                case 2: // excel
                    return SaveToExportExcelData(row, destDataServer);
                case 4: // api
                    return SaveToApi(row, destDataServer);
                default:
                    _query.AddLog(LogItem.Error("Destination Data Server is not support!"));
                    return SaveStatusEnum.Error;
            }

        }

        /// <summary>
        /// SaveToExportCSVData
        /// </summary>
        /// <param name="sqlDataRow"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private SaveStatusEnum SaveToExportCSVData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            // excute row after
            ExecuteRowAfter(sqlDataRow, true);

            // Row-after processing and, when configured, the per-item trigger run before the row's
            // values are collected, so any change they make to the row's values is what gets
            // buffered.
            if (this._hasTriggerEachItem)
            {
                ExecuteTriggerEachItem(sqlDataRow, true);
            }

            // Rows without an insert field add nothing to the export but still update the old
            // values and the order position below.
            if (sqlDataRow.HasInsertField)
            {
                var insertDatas = new Dictionary<string, object>();
                foreach (var ci in sqlDataRow.ColumnDatas)
                {
                    if (ci.D.IsChecked && ci.D.IsInsertChecked)
                    {
                        // A required field with a null value aborts the row with an exception
                        // before anything is buffered for it.
                        if (ci.D.IsInsertNotNullChecked && ci.MongoDataValue == null)
                        {
                            throw new Exception("Field " + ci.D.SelectedFieldItemText + " is required");
                        }

                        // A value rejected by IsValidInsert is still written as null, so every
                        // insert-checked field keeps its key in the buffered row.
                        if (IsValidInsert(ci, sqlDataRow))
                        {
                            insertDatas.Add(ci.D.SelectedFieldItemText, ci.MongoDataValue);
                        }
                        else
                        {
                            insertDatas.Add(ci.D.SelectedFieldItemText, null);
                        }
                    }
                }

                if (insertDatas.Count > 0)
                {
                    // The row is buffered in the destination's ExportDataValues, keyed by
                    // destination field name; nothing is written to a file here.
                    destDataServer.ExportDataValues.Add(insertDatas);
                }

            }

            // Snapshots each checked column's current value as its old value.
            foreach (var ci in sqlDataRow.ColumnDatas)
            {
                if (ci.D.IsChecked)
                {
                    ci.OldMongoDataValue = ci.MongoDataValue;
                }
            }

            // fix orderId
            if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                // For main queries with an order column, LastOrderValue advances to this row's
                // order column value and FixLastOrderDateValue receives the previous value. Every
                // path that reaches the end returns Insert.
                var oldLastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                FixLastOrderDateValue(oldLastOrderValue);
            }


            // return
            return SaveStatusEnum.Insert;
        }

        /// <summary>
        /// Same flow as SaveToExportCSVData, except each buffered value is an ExportDataValueInfo
        /// pairing the column data with its mapping column, and a rejected value becomes an empty
        /// ExportDataValueInfo instead of null.
        /// </summary>
        private SaveStatusEnum SaveToExportExcelData(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            // excute row after
            ExecuteRowAfter(sqlDataRow, true);

            if (this._hasTriggerEachItem)
            {
                ExecuteTriggerEachItem(sqlDataRow, true);
            }

            if (sqlDataRow.HasInsertField)
            {
                var insertDatas = new Dictionary<string, object>();
                foreach (var ci in sqlDataRow.ColumnDatas)
                {
                    if (ci.D.IsChecked && ci.D.IsInsertChecked)
                    {
                        if (ci.D.IsInsertNotNullChecked && ci.MongoDataValue == null)
                        {
                            throw new Exception("Field " + ci.D.SelectedFieldItemText + " is required");
                        }

                        if (IsValidInsert(ci, sqlDataRow))
                        {
                            // The mapping column is looked up by the row column's
                            // MappingColumnIdx, which must be a valid index into
                            // MappingColumnInfos.
                            var columnInfo = _query.MappingInfo.MappingColumnInfos[ci.D.MappingColumnIdx];

                            insertDatas.Add(ci.D.SelectedFieldItemText, new ExportDataValueInfo(ci, columnInfo));
                        }
                        else
                        {
                            insertDatas.Add(ci.D.SelectedFieldItemText, new ExportDataValueInfo());
                        }
                    }
                }

                if (insertDatas.Count > 0)
                {
                    destDataServer.ExportDataValues.Add(insertDatas);
                }

            }

            foreach (var ci in sqlDataRow.ColumnDatas)
            {
                if (ci.D.IsChecked)
                {
                    ci.OldMongoDataValue = ci.MongoDataValue;
                }
            }

            // fix orderId
            if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                var oldLastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = sqlDataRow.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                FixLastOrderDateValue(oldLastOrderValue);
            }


            // return
            return SaveStatusEnum.Insert;
        }
    }
}
