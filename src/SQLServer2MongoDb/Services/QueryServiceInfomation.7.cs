using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        private void UpdateExtParam(CustomQueryFilter customFilter)
        {
            if (_extParam == null)
            {
                _extParam = new ExtParam();
            }

            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                if (_extParam.SrcConnection == null)
                    _extParam.SrcConnection = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                if (_extParam.SrcConnection == null)
                    _extParam.SrcConnection = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                if (_extParam.SrcConnection == null)
                    _extParam.SrcConnection = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                if (_extParam.SrcConnection == null)
                    _extParam.SrcConnection = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                if (_extParam.SrcConnection == null)
                    _extParam.SrcConnection = (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery)) ? customFilter.CustomQuery : ((customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl)) ? customFilter.ApiUrl : _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true));
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                _extParam.SrcConnection = _syncingFilePath;
            }

            if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                if (_extParam.DestConnection == null)
                    _extParam.DestConnection = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
            }
            else if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
            {
                if (_extParam.DestConnection == null)
                    _extParam.DestConnection = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
            }
            else if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                if (_extParam.DestConnection == null)
                    _extParam.DestConnection = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
            }
            else if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                if (_extParam.DestConnection == null)
                {
                    _extParam.DestConnection = _query.MongoDBConnectionInfo.ConnectionString;
                    if (_extParam.DestConnection != null && _extParam.DestConnection.Contains("[now]"))
                    {
                        _extParam.DestConnection = _extParam.DestConnection.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"));
                    }
                }
            }
            else if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.Excel || _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                if (_extParam.DestConnection == null)
                {
                    if (_destDataServer != null)
                    {
                        _extParam.DestConnection = _destDataServer.ExportFilePath;
                    }
                }
            }
        }

        private void HandleTriggerCatchErr(Exception ex, string location, RowInfo rowInfo = null)
        {
            if (!_hasTriggerCatchAllErr)
                return;

            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
            {
                _triggerData.ResponseDatas["errorMsg"] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorMsg", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            if (_triggerData.ResponseDatas.ContainsKey("errorLocation"))
            {
                _triggerData.ResponseDatas["errorLocation"] = location;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorLocation", location);
            }

            _query.Query.Trigger.ExecuteWhenError(_query, this, _triggerData, rowInfo);
        }
        private void HandleTriggerCatchDataErr(Exception ex, string location, RowInfo rowInfo = null)
        {
            if (!_hasTriggerCatchDataErr)
                return;

            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
            {
                _triggerData.ResponseDatas["errorMsg"] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorMsg", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            if (_triggerData.ResponseDatas.ContainsKey("errorLocation"))
            {
                _triggerData.ResponseDatas["errorLocation"] = location;
            }
            else
            {
                _triggerData.ResponseDatas.Add("errorLocation", location);
            }

            _query.Query.Trigger.ExecuteWhenDataError(_query, this, _triggerData, rowInfo);
        }
        private void SetErrorKeyToTriggerData(string key)
        {
            if (_triggerData == null || _triggerData.ResponseDatas == null)
                return;
            if (!_triggerData.ResponseDatas.ContainsKey(key))
            {
                _triggerData.ResponseDatas.Add(key, true);
            }
        }

        private List<RowInfo> FastExport(CustomQueryFilter customQueryFilter)
        {
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                FastExportMongoDB(customQueryFilter);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                FastExportOracle(customQueryFilter);
            }
            return null;
        }

        private void FastExportMongoDB(CustomQueryFilter customFilter)
        {
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error($"Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                return;
            }

            try
            {
                GetCustomOrderColumn();
                GetSelectColumn();

                string orderKey = null;
                string orderCondition = "";
                string orderValue = null;
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            object lastOrderValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {lastOrderValue}}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {lastOrderValue}}}";
                                }
                                else
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {lastOrderValue}}}";
                                }
                            }
                            orderKey = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = lastOrderValue.ToString();
                        }
                        else
                        {
                            if (_query.LastOrderValue.GetType() == typeof(DateTime))
                            {
                                DateTime syncTime = (!_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime());
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{syncTime.ToString("o")}')}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{syncTime.ToString("o")}')}}";
                                    }
                                    else
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{syncTime.ToString("o")}')}}";
                                    }
                                }
                                orderValue = syncTime.ToString("o");
                            }
                            else
                            {
                                var syncTime = _query.LastOrderValue;
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: '{syncTime}'}}";
                                }
                                orderValue = syncTime.ToString();
                            }
                            orderKey = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                        }
                    }
                    else
                    {

                        if (_query.LastOrderValue.GetType() == typeof(DateTime))
                        {
                            DateTime syncTime = (!_query.InsertAndUpdateInfo.IsCurrentDate ? (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? (DateTime)_query.LastOrderValue : ((DateTime)_query.LastOrderValue).Date.ToUniversalTime()).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime());
                            if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                            {
                                if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: new Date('{syncTime.ToString("o")}')}}";
                                }
                                else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: new Date('{syncTime.ToString("o")}')}}";
                                }
                                else
                                {
                                    orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: new Date('{syncTime.ToString("o")}')}}";
                                }
                            }
                            orderKey = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                            orderValue = syncTime.ToString("o");
                        }
                        else
                        {
                            int lastOrderValue;
                            if (int.TryParse(_query.LastOrderValue.ToString(), out lastOrderValue))
                            {
                                if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                                {
                                    if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gte: {lastOrderValue}}}";
                                    }
                                    else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$gt: {lastOrderValue}}}";
                                    }
                                    else
                                    {
                                        orderCondition = $"{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}: {{$eq: {lastOrderValue}}}";
                                    }
                                }
                                orderKey = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
                                orderValue = lastOrderValue.ToString();
                            }
                        }

                    }
                }

                if (orderKey != null && !_query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    orderKey = null;
                }

                if (!_query.InsertAndUpdateInfo.AutoAddToQuery && orderValue != null)
                {
                    orderCondition = "[orderValue]";
                }

                string defaultWhereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery; //Custom where condition

                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                    defaultWhereQuery = customFilter.CustomQuery;

                if (!string.IsNullOrEmpty(defaultWhereQuery))
                {
                    string trimCond = defaultWhereQuery.Trim();
                    if (orderCondition.Length > 0)
                    {
                        if (trimCond.Contains("[orderValue]"))
                        {
                            if (orderValue != null)
                            {
                                trimCond = trimCond.Replace("[orderValue]", orderValue);
                                orderCondition = trimCond;
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCond.Contains("$match"))
                        {
                            int idx = trimCond.IndexOf("$match") + "$match".Length;
                            int clspos = 0;
                            for (int i = idx; i < trimCond.Length; ++i)
                            {
                                if (trimCond[i] == '{')
                                {
                                    clspos++;
                                }
                                else if (trimCond[i] == '}')
                                {
                                    clspos--;
                                    if (clspos == 0)
                                    {
                                        //OK found
                                        trimCond = trimCond.Insert(i, ", " + orderCondition);
                                        orderCondition = trimCond;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCond.EndsWith("}"))
                        {
                            trimCond = trimCond.Substring(0, trimCond.Length - 1);
                            trimCond = trimCond + ", " + orderCondition;
                            orderCondition = trimCond + "}";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery && trimCond.EndsWith("]"))
                        {
                            trimCond = trimCond.Substring(0, trimCond.Length - 1);
                            trimCond = trimCond + ", {" + orderCondition + "}";
                            orderCondition = trimCond + "]";
                        }
                        else if (_query.InsertAndUpdateInfo.AutoAddToQuery)
                        {
                            throw new Exception($"Error custom query: {trimCond}");
                        }
                    }
                    else
                    {
                        orderCondition = trimCond;
                    }
                }
                else if (orderCondition.Length > 0)
                {
                    orderCondition = "{" + orderCondition + "}";
                }

                orderCondition = FormatCustomQueryFilter(orderCondition);

                if (_isNeedGetTriggerData && _triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                //Call mongoexport
                string mongoexportPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "mongoexport.exe");
                if (!File.Exists(mongoexportPath))
                {
                    _query.AddLog(LogItem.Info("Download mongoexport tool..."));

                    string url = "https://files.example/Sync/mongoexport.exe";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, mongoexportPath);
                    }
                }

                string connStr = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);

                List<string> selectedColumns = new List<string>();
                foreach (MappingColumnInfo mci in _query.MappingInfo.MappingColumnInfos)
                {
                    if (mci.IsChecked)
                        selectedColumns.Add(mci.SQLColumnName);
                }

                string fieldsStr = String.Join(",", selectedColumns.Select(f => $"\"{f}\""));

                string exportPath = _query.MongoDBConnectionInfo.CreateExportPath();
                string exportFileName = _query.MongoDBConnectionInfo.GetExportFileName();
                string collFileExt = _query.MongoDBConnectionInfo.CollectionName;
                if (string.IsNullOrEmpty(collFileExt))
                {
                    collFileExt = "*.csv";
                }
                string exportFile = CSVHelper.GetExportFilePath(exportPath, exportFileName, collFileExt);

                _fastExportFilePath = null;

                if (MongoDbHelper.ExportData(this,mongoexportPath, connStr, _query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.TableName, orderCondition, fieldsStr, exportFile))
                {
                    _fastExportFilePath = exportFile;
                    string newPath = DestDataServer.SendFileToNet(QueryV, _fastExportFilePath);
                    if (newPath != null)
                        _fastExportFilePath = newPath;
                }
            }
            catch (Exception ex)
            {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                throw ex;
            }
        }

        private void FastExportOracle(CustomQueryFilter customFilter)
        {
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                && _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error($"Order column is null"));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                }
                return;
            }

            try
            {
                Dictionary<string, object> sqlParam = new Dictionary<string, object>();

                string sqlCmdText = null;

                string orderColumn = GetCustomOrderColumn();
                string selectColumn = GetSelectColumn();
                int limitedDataRow = _query.SQLConnectionInfo.LimitedData != null && _query.SQLConnectionInfo.LimitedData > 0 ? (_query.SQLConnectionInfo.LimitedData.Value) : -1;

                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.AutoAddToQuery)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                        {
                            if (orderColumn == null)
                            {
                                object sortValue;
                                if (_query.LastOrderValue.GetType() == typeof(string))
                                {
                                    sortValue = _query.LastOrderValue;
                                }
                                else
                                {
                                    sortValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                                }
                                sqlParam.Add("@maxKeyId", sortValue);

                                sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                        $"{selectColumn} " +
                        $"FROM {_query.SQLConnectionInfo.TableName} " +
                        $"WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                            }
                            else
                            {
                                object sortValue;
                                if (_query.LastOrderValue.GetType() == typeof(string))
                                {
                                    sortValue = _query.LastOrderValue;
                                }
                                else
                                {
                                    sortValue = Util.Util.ParseInt(_query.LastOrderValue.ToString(), 0);
                                }
                                sqlParam.Add("@maxKeyId", sortValue);

                                sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                        $"{selectColumn} " +
                        $"FROM {_query.SQLConnectionInfo.TableName} " +
                        $"WHERE {orderColumn} > @maxKeyId " +
                        $"{(limitedDataRow != -1 ? "" : $"ORDER BY {orderColumn}" )}";
                            }
                        }
                        else
                        {
                            if (orderColumn == null)
                            {
                                string sqlFormatString = FindDateTimeFormatFromConverter();
                                object sortValue;
                                if (_query.LastOrderValue.GetType() == typeof(DateTime))
                                    sortValue = !_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToString(sqlFormatString) : DateTime.Now.Date.ToString(sqlFormatString);
                                else
                                    sortValue = _query.LastOrderValue;
                                sqlParam.Add("@maxKeyId", sortValue);
                                sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                                $"{selectColumn} " +
                                $"FROM {_query.SQLConnectionInfo.TableName} " +
                                $"WHERE {_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} >= @maxKeyId ";
                            }
                            else
                            {
                                string sqlFormatString = FindDateTimeFormatFromConverter();
                                object sortValue;
                                if (_query.LastOrderValue.GetType() == typeof(string))
                                {
                                    sortValue = !_query.InsertAndUpdateInfo.IsCurrentDate ? DateTime.ParseExact(_query.LastOrderValue.ToString(), sqlFormatString,
                                        System.Globalization.CultureInfo.InvariantCulture) : DateTime.Now.Date;
                                }
                                else
                                {
                                    sortValue = _query.LastOrderValue;
                                }
                                sqlParam.Add("@maxKeyId", sortValue);

                                sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                        $"{selectColumn} " +
                        $"FROM {_query.SQLConnectionInfo.TableName} " +
                        $"WHERE {orderColumn} >{(sqlFormatString.Contains("ss") ? "" : "=")} @maxKeyId " +
                        $"{(limitedDataRow != -1 ? "" : $"ORDER BY {orderColumn}" )}";
                            }
                        }
                    }
                    else
                    {
                        if (_query.LastOrderValue.GetType() == typeof(DateTime)){
                            sqlParam.Add("@maxKeyId", !_query.InsertAndUpdateInfo.IsCurrentDate ? (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? (DateTime)_query.LastOrderValue : ((DateTime)_query.LastOrderValue).Date) : DateTime.Now.Date);
                        }else
                            sqlParam.Add("@maxKeyId", _query.LastOrderValue);

                        if (_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName.Contains("."))
                        {
                            sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                        $"{selectColumn} " +
                        $"FROM {_query.SQLConnectionInfo.TableName} " +
                        $"WHERE {_query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} {_query.InsertAndUpdateInfo.GetOrderOperatorString()} @maxKeyId " +
                        $"ORDER BY {_query.SQLConnectionInfo.GetASColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)}";
                        }
                        else
                        {
                            sqlCmdText = $"SELECT {(limitedDataRow == -1 ? "" : "")} " +
                        $"{selectColumn} " +
                        $"FROM {_query.SQLConnectionInfo.TableName} " +
                        $"WHERE {_query.SQLConnectionInfo.TableName}.{_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)} {_query.InsertAndUpdateInfo.GetOrderOperatorString()} @maxKeyId " +
                        $"ORDER BY {_query.SQLConnectionInfo.TableName}.{_query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)}";
                        }
                    }
                }
                else
                {
                    sqlCmdText = $"SELECT {selectColumn} " +
                    $"FROM {_query.SQLConnectionInfo.TableName}";
                }
                string customWhereFilter = _query.InsertAndUpdateInfo.CustomWhereQuery; //Custom where condition

                if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
                    customWhereFilter = customFilter.CustomQuery;

                if (!string.IsNullOrEmpty(customWhereFilter))
                {
                    string trimCond = customWhereFilter.TrimStart();

                    trimCond = trimCond.Replace("[now]", "'" + DateTime.Now.ToUniversalTime().ToString("o") + "'");
                    trimCond = trimCond.Replace("[date]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");

                    trimCond = trimCond.Replace("[fromDate]", "'" + DateTime.Now.Date.ToUniversalTime().ToString("o") + "'");
                    trimCond = trimCond.Replace("[toDate]", "'" + DateTime.Now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("o") + "'");

                    if (trimCond.ToUpper().Contains("JOIN "))
                    {
                        sqlCmdText = AppendCustomWhereQuery(sqlCmdText, trimCond, true);
                    }
                    else if (sqlCmdText.Contains(" WHERE "))
                    {
                        sqlCmdText = AppendCustomWhereQuery(sqlCmdText, trimCond, false);
                    }
                    else
                    {
                        if(trimCond.ToUpper().StartsWith("OR ", StringComparison.InvariantCultureIgnoreCase))
                        {
                            trimCond = trimCond.Substring("OR ".Length);
                        }
                        if (trimCond.ToUpper().StartsWith("AND ", StringComparison.InvariantCultureIgnoreCase))
                        {
                            trimCond = trimCond.Substring("AND ".Length);
                        }
                        if(trimCond.ToUpper().Contains("WHERE "))
                            sqlCmdText = sqlCmdText + " "+ trimCond;
                        else
                            sqlCmdText = sqlCmdText + " WHERE " + trimCond;
                    }
                }

                sqlCmdText = _query.SQLConnectionInfo.GetFormatOrderValue(_query, sqlCmdText, false);

                string sqlPlusSelectText = string.Copy(sqlCmdText);

                if (sqlParam != null)
                {
                    foreach (var v in sqlParam)
                    {
                        sqlPlusSelectText = sqlPlusSelectText.Replace(v.Key, v.Value.ToString());
                    }
                }

                if (_isNeedGetTriggerData)
                {
                    if (_triggerData == null)
                    {
                        _triggerData = new ExecTriggerData();
                        _triggerData.ResponseDatas = new Dictionary<string, object>();
                    }

                    if (!_triggerData.ResponseDatas.ContainsKey("sqlQuery"))
                        _triggerData.ResponseDatas.Add("sqlQuery", sqlCmdText);

                    if (sqlParam != null)
                    {
                        foreach (var p in sqlParam)
                        {
                            if (!_triggerData.ResponseDatas.ContainsKey(p.Key))
                            {
                                _triggerData.ResponseDatas.Add(p.Key, p.Value);
                            }
                        }
                    }
                }


                string exportPath = _query.MongoDBConnectionInfo.CreateExportPath();
                string exportFileName = _query.MongoDBConnectionInfo.GetExportFileName();
                string collFileExt = _query.MongoDBConnectionInfo.CollectionName;
                if (string.IsNullOrEmpty(collFileExt))
                {
                    collFileExt = "*.csv";
                }
                string exportFile = CSVHelper.GetExportFilePath(exportPath, exportFileName, collFileExt);

                string sqlPlusFile = OracleServerHelper.CreateSqlPlusScript(sqlPlusSelectText, exportFile, null);
                string connectionString = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);

                _fastExportFilePath = null;

                if (OracleServerHelper.ExportWithSqlPlus(this,Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "sqlplus"), connectionString, sqlPlusFile))
                {
                    _fastExportFilePath = exportFile;
                    string newPath = DestDataServer.SendFileToNet(QueryV, _fastExportFilePath);
                    if (newPath != null)
                        _fastExportFilePath = newPath;
                }

                try
                {
                    File.Delete(sqlPlusFile);
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                _getSyncDataFailed = true;
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                throw ex;
            }
        }

        private List<RowInfo> GetDataNotYetSync(CustomQueryFilter customFilter, bool hasGetDataIntegrity, bool isNeedStorageAllData, MemoryOptimizationCallback callback)
        {
            if (!IsHasInsertAndUpdateColumn() && !hasGetDataIntegrity && !isNeedStorageAllData)
            {
                if (callback != null)
                {
                    callback.beforeSync(false, false);
                }
                return new List<RowInfo>();
            }
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                return ReadExcelFileData(this, customFilter, callback, false);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return ReadCSVFileData(this, customFilter, callback, false, true);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return GetAPIData(customFilter, callback);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return GetMongoDbDataNotYetSync(customFilter, callback);
            }
            return GetSQLDataNotYetSync(customFilter, callback);
        }
    }
}
