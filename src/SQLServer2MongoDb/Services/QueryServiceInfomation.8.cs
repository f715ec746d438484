using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Data.SqlClient;
using MongoDB.Bson;
using Oracle.DataAccess.Client;
using Microsoft.VisualBasic;
using System.Windows.Controls;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using MongoDB.Driver;
using System.Globalization;
using WfGridViewColumn = System.Windows.Controls.DataGridTextColumn;
using WfBinding = System.Windows.Data.Binding;
using System.Windows.Controls.Primitives;
using SQLServer2MongoDb.ViewModels;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Database;
using System.Windows;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        private List<RowInfo> GetSQLDataNotYetSync(CustomQueryFilter customFilter = null, MemoryOptimizationCallback callback = null)
        {
            if ((!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null))
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                return null;
            }

            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                string cmd = null;
                string customOrderColumn = GetCustomOrderColumn();
                string selectColumn = GetSelectColumn();
                int limitLine = _query.SQLConnectionInfo.LimitedData.HasValue && _query.SQLConnectionInfo.LimitedData.Value > 0 ? _query.SQLConnectionInfo.LimitedData.Value : -1;
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            if (customOrderColumn == null)
                            {
                                parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                            }
                            else
                            {
                                parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string) ? _query.LastOrderValue : Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0));
                                cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {customOrderColumn} > @maxKeyId 
                        {(limitLine > -1 ? "" : $"ORDER BY {customOrderColumn}")}";
                            }
                        }
                        else
                        {
                            if (customOrderColumn == null)
                            {
                                string dataFormat = FindDateTimeFormatFromConverter();
                                parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(DateTime) ? (!_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToString(dataFormat) : DateTime.Now.Date.ToString(dataFormat)) : _query.LastOrderValue);
                                cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE { _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                            }
                            else
                            {
                                string dataFormat = FindDateTimeFormatFromConverter();
                                string orderOperator = dataFormat.Contains("ss") ? "" : "=";

                                parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string) ? (!_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.ParseExact(_query.LastOrderValue.ToString(), dataFormat, CultureInfo.InvariantCulture) : DateTime.Now.Date) : _query.LastOrderValue);
                                cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {customOrderColumn} >{orderOperator} @maxKeyId 
                        {(limitLine > -1 ? "" : $"ORDER BY {customOrderColumn}")}";
                            }
                        }
                    }
                    else
                    {
                        parameters.Add("@maxKeyId", (_query.LastOrderValue.GetType() == typeof(DateTime) ? (!_query.InsertAndUpdateInfo.IsCurrentDate ? (_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date : (DateTime)_query.LastOrderValue) : DateTime.Now.Date) : _query.LastOrderValue));

                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains("."))
                        {
                            cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} {_query.InsertAndUpdateInfo.GetOrderOperatorString()} @maxKeyId 
                        ORDER BY {_query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)}";
                        }
                        else
                        {
                            cmd = $@"SELECT {(limitLine > -1 ? $"TOP {limitLine} " : "")} {selectColumn} FROM {_query.SQLConnectionInfo.TableName} 
                        WHERE {_query.SQLConnectionInfo.TableName}.{_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} {_query.InsertAndUpdateInfo.GetOrderOperatorString()} @maxKeyId 
                        ORDER BY {_query.SQLConnectionInfo.TableName}.{_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)}";
                        }
                    }
                }
                else
                {
                    cmd = $@"SELECT {selectColumn} FROM {_query.SQLConnectionInfo.TableName}";
                }

                string cf = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                {
                    cf = customFilter.CustomQuery;
                }

                if (!string.IsNullOrEmpty(cf))
                {
                    string cq = cf.TrimStart();
                    cq = cq.Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'");
                    cq = cq.Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");
                    cq = cq.Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");
                    cq = cq.Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");
                    if (cq.ToUpper().Contains("JOIN "))
                    {
                        cmd = AppendCustomWhereQuery(cmd, cq, true);
                    }
                    else if (cmd.Contains(" WHERE "))
                    {
                        cmd = AppendCustomWhereQuery(cmd, cq);
                    }
                    else
                    {
                        if (cq.ToUpper().StartsWith("OR "))
                        {
                            cq = cq.Substring(3);
                        }

                        if (cq.ToUpper().StartsWith("AND "))
                        {
                            cq = cq.Substring(4);
                        }

                        if (cq.ToUpper().Contains("WHERE "))
                        {
                            cmd += " " + cq;
                        }
                        else
                        {
                            cmd += " WHERE " + cq;
                        }
                    }

                }

                cmd = _query.SQLConnectionInfo.GetFormatOrderValue(_query, cmd, false);

                string cmdStr = string.Copy(cmd);
                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        cmdStr = cmdStr.Replace(param.Key, param.Value.ToString());
                    }
                }

                _query.AddLog(LogItem.Info($"Execute command: {cmdStr}"));
                if (_isNeedGetTriggerData)
                {
                    if (_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }
                    if (!_triggerData.ResponseDatas.ContainsKey("sqlQuery"))
                        _triggerData.ResponseDatas.Add("sqlQuery", cmd);
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            if (!_triggerData.ResponseDatas.ContainsKey(param.Key))
                                _triggerData.ResponseDatas.Add(param.Key, param.Value);
                        }
                    }
                }
                List<RowInfo> rowInfos = null;
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query.MappingInfo, selectColumnNames) { Query = _query };
                if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
                {
                    rowInfos = SQLServerHelper.GetData(this, _query.SQLConnectionInfo, cmd, callback, (SqlDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                    },
                    limitLine, parameters);
                }
                else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
                {
                    rowInfos = MySQLHelper.GetData(this, _query.SQLConnectionInfo, cmd, callback, (MySqlDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                    },
                    limitLine, parameters);
                }
                else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
                {
                    rowInfos = OracleServerHelper.GetData(this, _query.SQLConnectionInfo, cmd, callback, (OracleDataReader reader, int rowIndex) =>
                    {
                        return RowInfoHelper.Create(reader, _query.MappingInfo, rowIndex, _columnDataManager);
                    },
                    limitLine, parameters);
                }

                if (rowInfos == null || rowInfos.Count == 0)
                {
                    return null;
                }

                rowInfos = GroupSqlRowData(rowInfos, limitLine, this);

                if (rowInfos == null)
                {
                    return null;
                }

                return rowInfos;
            }
            catch (Exception ex)
            {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                }
                throw ex;
            }
        }
        private List<RowInfo> GetMongoDbDataNotYetSync(CustomQueryFilter customFilter = null, MemoryOptimizationCallback callBack = null)
        {
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error("Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
                }
                return null;
            }

            MongoDb mongoDb = null;
            try
            {
                string customOrderColumn = GetCustomOrderColumn();
                string selectColumn = GetSelectColumn();

                string orderColumn = null;
                string queryStr = "";
                string orderValue = null;
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            var _orderValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {_orderValue}}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {_orderValue}}}";
                                }
                                else
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {_orderValue}}}";
                                }
                            }

                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = _orderValue.ToString();
                        }
                        else
                        {
                            if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            {
                                var _orderValue = !_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime();

                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{_orderValue.ToString("o")}')}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{_orderValue.ToString("o")}')}}";
                                    }
                                    else
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{_orderValue.ToString("o")}')}}";
                                    }
                                }

                                orderValue = _orderValue.ToString("o");
                            }
                            else
                            {
                                var _orderValue = _query.LastOrderValue;
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: '{_orderValue}'}}";
                                }

                                orderValue = _orderValue.ToString();
                            }

                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                        }
                    }
                    else
                    {
                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                        {
                            var _orderValue = (!_query.InsertAndUpdateInfo.IsCurrentDate ? (_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date.ToUniversalTime() : ((DateTime)_query.LastOrderValue).ToUniversalTime()) : DateTime.Now.Date.ToUniversalTime());

                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{_orderValue.ToString("o")}')}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{_orderValue.ToString("o")}')}}";
                                }
                                else
                                {
                                    queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{_orderValue.ToString("o")}')}}";
                                }
                            }

                            orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = _orderValue.ToString("o");
                        }
                        else
                        {
                            if (int.TryParse(_query.LastOrderValue.ToString(), out int _orderValue))
                            {
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {_orderValue}}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {_orderValue}}}";
                                    }
                                    else
                                    {
                                        queryStr = $@"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {_orderValue}}}";
                                    }
                                }

                                orderColumn = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                                orderValue = _orderValue.ToString();
                            }
                        }
                    }
                }

                if (orderColumn != null && !_query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    orderColumn = null;
                }

                if (!_query.InsertAndUpdateInfo.AutoAddToQuery && orderValue != null)
                {
                    queryStr = "[orderValue]";
                }

                string cf = _query.InsertAndUpdateInfo.CustomWhereQuery;
                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                {
                    cf = customFilter.CustomQuery;
                }

                if (!string.IsNullOrEmpty(cf))
                {
                    string cq = cf.Trim();
                    if (queryStr.Length > 0)
                    {
                        if (cq.Contains("[orderValue]"))
                        {
                            if (orderValue != null)
                            {
                                cq = cq.Replace("[orderValue]", orderValue);
                                queryStr = cq;
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && cq.Contains("$match"))
                        {
                            int startIndex = cq.IndexOf("$match") + "$match".Length;
                            int bracesCount = 0;
                            for (int i = startIndex; i < cq.Length; i++)
                            {
                                if (cq[i] == '{')
                                {
                                    bracesCount++;
                                }
                                else if (cq[i] == '}')
                                {
                                    bracesCount--;
                                    if (bracesCount == 0)
                                    {
                                        cq = cq.Insert(i, $", {queryStr}");
                                        queryStr = cq;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && cq.EndsWith("}"))
                        {
                            cq = cq.Substring(0, cq.Length - 1);
                            cq += $", {queryStr}";
                            queryStr = cq + "}";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && cq.EndsWith("]"))
                        {
                            cq = cq.Substring(0, cq.Length - 1);
                            cq += $", {{{queryStr}}}";
                            queryStr = cq + "]";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                        {
                            throw new Exception($@"Error custom query: {cq}");
                        }
                    }
                    else
                    {
                        queryStr = cq;
                    }
                }
                else if (queryStr.Length > 0)
                {
                    queryStr = $"{{{queryStr}}}";
                }

                queryStr = FormatCustomQueryFilter(queryStr);

                if (_isNeedGetTriggerData)
                {
                    if (_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                    }
                }
                if (queryStr.Length > 0)
                {
                    _query.AddLog(LogItem.Info($"Execute command: {queryStr}"));
                }

                mongoDb = MongoDbHelper.ConnectMongoDb(_query.SQLConnectionInfo, this._query.Query.Id);
                var mongoCollection = mongoDb.GetCollection(_query.SQLConnectionInfo.TableName);

                List<BsonDocument> _data = mongoCollection.FindAll(this, queryStr.Length > 0 ? queryStr : null, orderColumn);
                if (!_isRunning)
                {
                    return new List<RowInfo>();
                }

                var rowIndex = 1;
                var totalRows = _data.Count;

                List<RowInfo> rowInfos = new List<RowInfo>();

                object lockCs = new object();
                List<Task> tasks = new List<Task>();

                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                _columnDataManager = new ColumnDataManager(_query.MappingInfo, selectColumnNames) { Query = _query };

                if (callBack != null)
                {
                    if (!callBack.beforeSync(true, _data.Count > 0))
                    {
                        return null;
                    }
                    foreach (var item in _data)
                    {
                        var rInf = RowInfoHelper.Create(item, _query.MappingInfo, rowIndex, _columnDataManager);
                        if (rInf != null)
                        {
                            rInf._RowId = (uint)(rowIndex - 1);
                            _query.UpdateQueryStatusText($@"Syncing item {rowIndex}...");
                            callBack.syncItem(rInf);
                            ++rowIndex;

                            ReleaseRowInfo(rInf);
                            rInf = null;
                        }

                        if (!_isRunning) break;
                    }

                    callBack.afterSync(rowIndex - 1);

                    return null;
                }
                else
                {
                    int numWorkers = 10;
                    int workSize = totalRows / numWorkers;

                    for (int worker = 0; worker < numWorkers; ++worker)
                    {
                        int startIndex = worker * workSize;
                        int endIndex = (worker == numWorkers - 1 ? totalRows : (worker + 1) * workSize);

                        tasks.Add(Task.Run(() =>
                        {
                            bool show = startIndex == 0;
                            for (int i = startIndex; i < endIndex; i++)
                            {
                                if (!_isRunning) break;

                                BsonDocument _current_doc = null;
                                Monitor.Enter(lockCs);
                                try
                                {
                                    _current_doc = _data[i];
                                }
                                finally
                                {
                                    Monitor.Exit(lockCs);
                                }

                                var rInf = RowInfoHelper.Create(_current_doc, _query.MappingInfo, rowIndex, _columnDataManager);
                                if (rInf != null)
                                {
                                    rInf._RowId = (uint)i;
                                    Monitor.Enter(lockCs);
                                    try
                                    {
                                        rowInfos.Add(rInf);
                                        ++rowIndex;
                                    }
                                    finally
                                    {
                                        Monitor.Exit(lockCs);
                                    }
                                }

                                if (show)
                                {
                                    _query.UpdateQueryStatusText($@"Parse data {rowIndex}/{totalRows}...");
                                }
                            }
                            return;
                        }));
                    }

                    Task.WhenAll(tasks).Wait();

                    if (rowInfos == null || rowInfos.Count == 0)
                    {
                        return null;
                    }
                    rowInfos = rowInfos.OrderBy(x => x._RowId).ToList();

                    Parallel.ForEach(rowInfos, x =>
                    {
                        x._RowId = 0;
                    });

                    rowInfos = GroupSqlRowData(rowInfos, -1, this);

                    if (rowInfos == null)
                    {
                        return null;
                    }

                    return rowInfos;
                }
            }
            catch (Exception ex)
            {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                }
                throw ex;
            }
            finally
            {
                if (mongoDb != null)
                    mongoDb.CloseForce();
            }
        }
        private string AppendCustomWhereQuery(string query, string customWhereQuery, bool hasJoin = false)
        {
            int whereIndex = query.LastIndexOf(" WHERE ");
            if (whereIndex == -1)
            {
                query += $@" {customWhereQuery}";
            }
            else
            {
                whereIndex += 7; //7 is WHERE
                if (whereIndex < query.Length)
                {
                    if (hasJoin)
                    {
                        int cqWhereIndex = customWhereQuery.ToUpper().LastIndexOf("WHERE ");
                        if (cqWhereIndex == -1)
                        {
                            query = query.Insert(whereIndex - 7, $@"{customWhereQuery}");
                        }
                        else
                        {
                            string qPart1 = customWhereQuery.Substring(0, cqWhereIndex);
                            string qPart2 = customWhereQuery.Substring(cqWhereIndex).Replace("WHERE ", " ").Trim();

                            query = query.Insert(whereIndex - 7, qPart1);
                            whereIndex = query.LastIndexOf(" WHERE ") + 7;

                            if (qPart2.ToUpper().StartsWith("OR "))
                            {
                                int orderByIndex = query.IndexOf("ORDER BY", whereIndex);
                                if (orderByIndex == -1)
                                {
                                    query += $@" {qPart2}";
                                }
                                else
                                {
                                    query = query.Insert(orderByIndex - 1, $@" {qPart2}");
                                }
                            }
                            else
                            {
                                query = query.Insert(whereIndex, $@"{qPart2} AND ");
                            }
                        }
                    }
                    else if (customWhereQuery.ToUpper().Contains("WHERE "))
                    {
                        query = query.Insert(whereIndex, $@"{customWhereQuery.Replace("WHERE ", " ")} AND ");
                    }
                    else if (customWhereQuery.ToUpper().StartsWith("OR "))
                    {
                        int orderByIndex = query.IndexOf("ORDER BY", whereIndex);
                        if (orderByIndex == -1)
                        {
                            query += $@" {customWhereQuery}";
                        }
                        else
                        {
                            query = query.Insert(orderByIndex - 1, $@" {customWhereQuery}");
                        }
                    }
                    else
                    {
                        query = query.Insert(whereIndex, $@"{customWhereQuery} AND ");
                    }
                }
            }
            return query;
        }
        private string FormatCustomQueryFilter(string query)
        {
            query = query.Replace("[now]", $"{DateTime.Now.ToUniversalTime().ToString("o")}");
            query = query.Replace("[fromDate]", $"{DateTime.Now.Date.ToUniversalTime().ToString("o")}");
            query = query.Replace("[toDate]", $"{DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o")}");
            return query;
        }
    }
}
