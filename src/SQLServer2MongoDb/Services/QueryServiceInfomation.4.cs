/*
 * Saves one source row at a time to the configured destination: an HTTP API, MongoDB (one row at a
 * time or in batches), SQL Server or MySQL. Each single-row saver follows the same order: a row
 * already marked as failed is thrown into the catch, the existing destination record is looked up
 * by key to choose insert or update, row-after hooks and the per-item trigger run, the write
 * happens, logs are written, and then `_query.LastOrderValue` moves to this row's order value. The
 * batching path instead queues work in `_saveBatchs` or `_saveRows` and holds the order value in
 * `_lastOrderMultipleValue` until a batch is written. `FixLastOrderDateValue` and
 * `FindMongoDataByKey` support these savers.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// There is no key lookup here, so every row counts as an insert: `ret` stays Insert, and
        /// on success the method returns Insert, on any failure InsertError.
        /// </summary>
        private SaveStatusEnum SaveToApi(RowInfo row, DestDataServer destDataServer)
        {
            SaveStatusEnum ret = SaveStatusEnum.Insert;
            try
            {
                // A row already marked as failed is thrown so it goes through the same catch path.
                // Because `IsError` is already true there, the catch-all trigger does not fire a
                // second time for it.
                if (row.IsError)
                {
                    // The row id in the message is the order column's value, or an empty string
                    // when the query has no order column.
                    throw new Exception(string.Format("SaveToApi: row id = {0}, error = {1}", _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" :
                                            row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), row.ErrorMsg));
                }
                // A row without insert fields sends nothing, but it still moves the order value
                // forward below.
                if (row.HasInsertField)
                {
                    //trigger each item
                    if (_hasTriggerEachItem)
                    {
                        // Unlike the other savers, the API path runs the per-item trigger even
                        // when the destination is multi-threaded.
                        ExecuteTriggerEachItem(row, true);
                    }

                    // The key field and value come back only to be shown in the success log.
                    object body = GetAPIBody(row, out string keyField, out object keyValue);
                    // The connection info of `_query` carries the API target, token address,
                    // headers, credentials, authentication mode, encoding and delimiter. The
                    // callback routes `ApiHelper`'s messages into the query log.
                    bool result = ApiHelper.Send(_query.MongoDBConnectionInfo.ConnectionString, _query.MongoDBConnectionInfo.TokenAddress, _query.MongoDBConnectionInfo.CustomApiHeaderList,
                        body, _query.MongoDBConnectionInfo.UserName,
                        _query.MongoDBConnectionInfo.PassWord, _query.MongoDBConnectionInfo.ApiUserNameField, _query.MongoDBConnectionInfo.ApiPasswordField,
                        _query.MongoDBConnectionInfo.Authentication, _query.MongoDBConnectionInfo.FileEncoding, _query.MongoDBConnectionInfo.Delimiter, (msg, logType) => { _query.AddLog(LogItem.Log(msg, logType)); });
                    // A false result only leaves out the success log. No exception is raised, so
                    // the method still returns Insert and the order value still advances.
                    if (result)
                    {
                        _query.AddLog(LogItem.Success(string.Format("Save successfully, {0} = {1}", keyField, keyValue)));
                    }
                }
                // The last order value is only advanced in single-threaded Main query runs that have
                // an order column. With several threads, rows finish out of order, so the last row
                // saved is not necessarily the highest value.
                if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                {
                    // The previous value is kept before it is overwritten so
                    // `FixLastOrderDateValue` can compare the old and new order dates.
                    object lastOrderValue = _query.LastOrderValue;
                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(lastOrderValue);
                }
                return ret;
            }
            catch (Exception ex)
            {
                // The catch-all trigger fires only for errors raised during this save, not for
                // rows that arrived already marked as failed.
                if (row.IsError == false && _hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, TriggerEventEnum.SAVE_TO_DEST_SVR.ToString(), row);
                }
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                _query.AddLog(LogItem.Error(ex));
                if (ret == SaveStatusEnum.Error)
                {
                    return ret;
                }
                // Since `ret` is always Insert here, a failure returns InsertError.
                return ret == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
            }
        }

        /// <summary>
        /// Returns Insert or Update on success. It returns InsertError when the key is null or
        /// empty. It returns Error when the failure happens before the insert/update choice is
        /// made, and InsertError or UpdateError when it happens after.
        /// </summary>
        private SaveStatusEnum SaveToMongo(RowInfo row, DestDataServer destDataServer)
        {
            // Starting at Error means that an exception from the pre-failed check or from the key
            // lookup returns Error, not InsertError or UpdateError.
            SaveStatusEnum ret = SaveStatusEnum.Error;
            try
            {
                if (row.IsError)
                {
                    throw new Exception(string.Format("SaveToMongo: row id = {0}, error = {1}", _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" :
                        row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), row.ErrorMsg));
                }

                // For a Main query with no update fields, this returns null, so every row becomes
                // an insert.
                BsonDocument mongoData = FindMongoDataByKey(row, destDataServer._mongoDbCollection, out bool keyIsNullOrEmpty);

                // An empty key returns at once. The row is not marked as failed, nothing is logged
                // and the order value is not advanced.
                if (keyIsNullOrEmpty)
                {
                    return SaveStatusEnum.InsertError;
                }

                // A missing document or an empty document both count as not found, so the row is
                // inserted.
                ret = mongoData == null || mongoData.ElementCount == 0 ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
                if (ret == SaveStatusEnum.Insert)//Insert
                {
                    // Multi-threaded destinations run the async form of the row-after hook and
                    // skip the per-item trigger below.
                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, true);
                    }
                    else
                    {
                        ExecuteRowAfter(row, true);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, true);
                    }

                    // `MappingOldValueToValue` runs after the write, whatever the write returned.
                    bool processed = InsertToMongo(row, destDataServer._mongoDbCollection);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    // The insert log uses the configured template and only the fields listed in
                    // `_logInsertedFields`.
                    if (processed && row.HasInsertField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                    }
                }
                else//Update
                {

                    // The found document is put into the row before the hooks and the trigger run,
                    // so they see the row with that document already set.
                    row.SetMongoData(mongoData, _query);

                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, false);
                    }
                    else
                    {
                        ExecuteRowAfter(row, false);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, false);
                    }

                    // As in the insert branch, the update is written first and the row's values
                    // are remapped afterwards.
                    bool processed = UpdateToMongo(row, destDataServer._mongoDbCollection);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    //log
                    if (processed && row.HasUpdateField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                    }
                }

                //save order value
                if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                {
                    // This branch is taken only for single-threaded Main queries that have an
                    // order column. In that case, every successful row, insert or update, becomes
                    // the new resume point.
                    object lastOrderValue = _query.LastOrderValue;
                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(lastOrderValue);
                }
                return ret;
            }
            catch (Exception ex)
            {
                if (row.IsError == false && _hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, TriggerEventEnum.SAVE_TO_DEST_SVR.ToString(), row);
                }
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                // The inner exception's message is appended to `ErrorMsg` only. The log entry
                // receives the full exception.
                if (ex.InnerException != null)
                    row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
                _query.AddLog(LogItem.Error(ex));
                // Error here means the lookup never finished, so neither InsertError nor
                // UpdateError applies.
                if (ret == SaveStatusEnum.Error)
                {
                    return ret;
                }
                return ret == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
            }
        }

        /// <summary>
        /// Queues rows rather than writing them one by one. A Main query with no update fields
        /// queues plain insert documents in `_saveBatchs`. Any other query queues update models in
        /// `_saveRows`. Each list is written once its size reaches `NumDataSave`, and shorter lists
        /// stay queued across calls. Nothing is returned. A failed row is counted in
        /// `uknowErrorCount`.
        /// </summary>
        private void SaveToMongoMultiple(RowInfo row, DestDataServer destDataServer)
        {
            try
            {
                if (row.IsError)
                {
                    throw new Exception(string.Format("SaveToMongo: row id = {0}, error = {1}", _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" :
                        row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), row.ErrorMsg));
                }
                // In a Main query run with no update fields, there is nothing to match, so the key
                // lookup is skipped and every row becomes an insert.
                if (_query.Query.QueryType == QueryTypeEnum.Main && !row.HasUpdateField)
                {

                    // The hooks run before the document is built, so changes they make to the
                    // row's values end up in the queued document.
                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, true);
                    }
                    else
                    {
                        ExecuteRowAfter(row, true);
                    }

                    //insert                    
                    if (_saveBatchs == null)
                    {
                        _saveBatchs = new List<BsonDocument>();
                    }
                    BsonDocument Data = new BsonDocument();
                    // Only columns that are both checked and marked for insert go into the
                    // document, keyed by the selected destination field name.
                    foreach (var col in row.ColumnDatas)
                    {
                        if (col.D.IsChecked && col.D.IsInsertChecked)
                        {
                            // A required field with a null value throws. The row is then counted
                            // as an error and is never queued.
                            if (col.D.IsInsertNotNullChecked && col.MongoDataValue == null)
                            {
                                throw new Exception("Field " + col.D.SelectedFieldItemText + " is required");
                            }
                            Data.Add(col.D.SelectedFieldItemText, BsonValue.Create(col.MongoDataValue));
                        }
                    }
                    // A row with no insertable columns adds nothing to the batch, but its order
                    // value is still recorded below.
                    if (Data.ElementCount > 0)
                    {
                        // Timestamps are added only when the row's own fields do not already
                        // supply them. The two calls to `DateTime.UtcNow` are separate, so they
                        // can differ by a few ticks.
                        if (_query.InsertAndUpdateInfo.EnableTimestamp)
                        {
                            if (!Data.Contains("created_at"))
                                Data.Add("created_at", DateTime.UtcNow);
                            if (!Data.Contains("updated_at"))
                                Data.Add("updated_at", DateTime.UtcNow);
                        }
                        _saveBatchs.Add(Data);
                    }
                    if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                    {
                        // The order value is held back here and copied into `LastOrderValue` only
                        // when the batch is written, so the saved resume point follows the data
                        // actually sent.
                        _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    }
                    // With `NumDataSave` = 100, the 100th queued document writes all 100 and
                    // empties the list. With 0 or less, every row is written as soon as it is
                    // queued.
                    if (_saveBatchs.Count >= _query.InsertAndUpdateInfo.NumDataSave)
                    {
                        SaveToMultiDataToMongo(destDataServer);
                        // This runs after `SaveToMultiDataToMongo` has advanced `LastOrderValue`,
                        // so the query's saved details include the new value.
                        AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                    }
                }
                else
                {//Save or Save Force
                    // Without usable key parameters, the row is dropped silently. It is not
                    // counted as an error and not logged.
                    var queryParms = GetFindQueryParms(row);
                    if (queryParms == null)
                    {
                        return;
                    }
                    // In this path the hooks always receive `true`, the insert flag, whether or
                    // not a matching document already exists.
                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, true);
                    }
                    else
                    {
                        ExecuteRowAfter(row, true);
                    }
                    if (_saveRows == null)
                    {
                        _saveRows = new List<UpdateOneModel<BsonDocument>>();
                    }
                    // Each row becomes one update model, built from the key parameters and
                    // `QueryV`.
                    _saveRows.Add(destDataServer._mongoDbCollection.CreateUpdateOnModel(row, queryParms, QueryV));
                    if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                    {
                        _lastOrderMultipleValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    }
                    if (_saveRows.Count >= _query.InsertAndUpdateInfo.NumDataSave)
                    {
                        // In this path, `LastOrderValue` is moved and the query details are saved
                        // before `SaveMultiple` sends the batch. In the insert path, the order
                        // value is moved before the write and the details are saved after it.
                        if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                        {
                            object lastOrderValue = _query.LastOrderValue;
                            _query.LastOrderValue = _lastOrderMultipleValue;
                            FixLastOrderDateValue(lastOrderValue);
                            _lastOrderMultipleValue = null;
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                        }
                        // The batch goes out in one `SaveMultiple` call. The list is then cleared,
                        // so the next row starts a new batch.
                        destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
                        // `insertSuccessCount` grows by the batch size here too, so it counts
                        // queued updates as well as inserts.
                        insertSuccessCount += _saveRows.Count;
                        _query.AddLog(LogItem.Success("Save success " + _saveRows.Count + " items"));
                        _saveRows.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch-all trigger fires only for errors raised during this call, not for
                // rows that arrived already marked as failed.
                if (row.IsError == false && _hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, TriggerEventEnum.SAVE_TO_DEST_SVR.ToString(), row);
                }
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                if (ex.InnerException != null)
                    row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;

                _query.AddLog(LogItem.Error(ex));
                // Each failed row adds exactly one to the counter, and nothing is returned to the
                // caller.
                uknowErrorCount++;
            }
        }

        /// <summary>
        /// Writes the queued insert documents in one call. Before the write, it moves any held-back
        /// order value into `LastOrderValue` and clears the held value, so it is applied only once.
        /// </summary>
        private void SaveToMultiDataToMongo(DestDataServer destDataServer)
        {
            if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
            {
                object lastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = _lastOrderMultipleValue;
                FixLastOrderDateValue(lastOrderValue);
                _lastOrderMultipleValue = null;
            }
            // After the insert, the success counter and the log both use the batch size, and the
            // list is cleared for reuse.
            destDataServer._mongoDbCollection.InsertMultipleSync(_saveBatchs, _query);
            insertSuccessCount += _saveBatchs.Count;
            _query.AddLog(LogItem.Success("Save success " + _saveBatchs.Count + " items"));
            _saveBatchs.Clear();
        }
        /// <summary>
        /// Has the same body as `SaveToMultiDataToMongo`: it applies the held order value, calls
        /// `InsertMultipleSync`, adds to the counter, logs and clears `_saveBatchs`.
        /// </summary>
        private void SaveToMultiDataToMongoSync(DestDataServer destDataServer)
        {
            if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
            {
                object lastOrderValue = _query.LastOrderValue;
                _query.LastOrderValue = _lastOrderMultipleValue;
                FixLastOrderDateValue(lastOrderValue);
                _lastOrderMultipleValue = null;
            }
            destDataServer._mongoDbCollection.InsertMultipleSync(_saveBatchs, _query);
            insertSuccessCount += _saveBatchs.Count;
            _query.AddLog(LogItem.Success("Save success " + _saveBatchs.Count + " items"));
            _saveBatchs.Clear();
        }

        /// <summary>
        /// Follows the same steps as `SaveToMongo`, but for SQL Server. The lookup returns a
        /// `DataRow`, and the write goes through `InsertToSQLServer` or `UpdateToSQLServer`.
        /// </summary>
        private SaveStatusEnum SaveToSQLServer(RowInfo row, DestDataServer destDataServer)
        {
            SaveStatusEnum ret = SaveStatusEnum.Error;
            try
            {
                if (row.IsError)
                {
                    throw new Exception(string.Format("SaveToSQLServer: row id = {0}, error = {1}", _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" :
                        row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), row.ErrorMsg));
                }

                // The same key rules apply as for MongoDB: an empty key comes back through
                // `keyIsNullOrEmpty`.
                DataRow mongoData = FindSQLDataByKey(row, destDataServer, out bool keyIsNullOrEmpty);

                if (keyIsNullOrEmpty)
                {
                    return SaveStatusEnum.InsertError;
                }

                // Only a null row means not found. There is no empty-document case as there is for
                // MongoDB.
                ret = mongoData == null ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
                if (ret == SaveStatusEnum.Insert)//Insert
                {
                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, true);
                    }
                    else
                    {
                        ExecuteRowAfter(row, true);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, true);
                    }

                    bool processed = InsertToSQLServer(row, destDataServer);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    //log
                    if (processed && row.HasInsertField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                    }
                }
                else//Update
                {
                    // The destination server is passed along, since here the existing record is a
                    // SQL row and not a BSON document.
                    row.SetMongoData(mongoData, _query, destDataServer);

                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, false);
                    }
                    else
                    {
                        ExecuteRowAfter(row, false);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, false);
                    }

                    // If `UpdateToSQLServer` throws, the catch returns UpdateError, because `ret`
                    // is already Update at this point.
                    bool processed = UpdateToSQLServer(row, destDataServer);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    //log
                    if (processed && row.HasUpdateField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                    }
                }

                //save order value
                if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                {
                    // The previous value is kept before it is overwritten so
                    // `FixLastOrderDateValue` can compare the old and new order dates.
                    object lastOrderValue = _query.LastOrderValue;
                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(lastOrderValue);
                }
                return ret;
            }
            catch (Exception ex)
            {
                if (row.IsError == false && _hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, TriggerEventEnum.SAVE_TO_DEST_SVR.ToString(), row);
                }
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                if (ex.InnerException != null)
                    row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
                _query.AddLog(LogItem.Error(ex));
                // Error here means the lookup never finished, so neither InsertError nor
                // UpdateError applies.
                if (ret == SaveStatusEnum.Error)
                {
                    return ret;
                }
                return ret == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
            }
        }

        /// <summary>
        /// Has the same structure as `SaveToSQLServer`, but uses the MySQL lookup, insert and
        /// update helpers. The return values follow the same rules.
        /// </summary>
        private SaveStatusEnum SaveToMySqLServer(RowInfo row, DestDataServer destDataServer)
        {
            SaveStatusEnum ret = SaveStatusEnum.Error;
            try
            {
                if (row.IsError)
                {
                    throw new Exception(string.Format("SaveToMySqLServer: row id = {0}, error = {1}", _query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" :
                        row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName), row.ErrorMsg));
                }

                // An empty key makes the method return InsertError, with no error marking and no
                // log.
                DataRow mongoData = FindMySQLDataByKey(row, destDataServer, out bool keyIsNullOrEmpty);

                if (keyIsNullOrEmpty)
                {
                    return SaveStatusEnum.InsertError;
                }

                // Only a null row means not found, so the row is inserted.
                ret = mongoData == null ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
                if (ret == SaveStatusEnum.Insert)//Insert
                {
                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, true);
                    }
                    else
                    {
                        ExecuteRowAfter(row, true);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, true);
                    }

                    bool processed = InsertToMySQL(row, destDataServer);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    //log
                    if (processed && row.HasInsertField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                    }
                }
                else//Update
                {
                    row.SetMongoData(mongoData, _query, destDataServer);

                    if (destDataServer.IsMultiThread)
                    {
                        ExecuteRowAfterAsync(row, false);
                    }
                    else
                    {
                        ExecuteRowAfter(row, false);
                    }

                    //trigger each item
                    if (_hasTriggerEachItem && !destDataServer.IsMultiThread)
                    {
                        ExecuteTriggerEachItem(row, false);
                    }

                    // If `UpdateToMySQL` throws, the catch returns UpdateError, because `ret` is
                    // already Update at this point.
                    bool processed = UpdateToMySQL(row, destDataServer);
                    //map data From SQl to Mongo
                    row.MappingOldValueToValue();

                    //log
                    if (processed && row.HasUpdateField)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                    }
                }

                //save order value
                if (_query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !destDataServer.IsMultiThread)
                {
                    object lastOrderValue = _query.LastOrderValue;
                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                    FixLastOrderDateValue(lastOrderValue);
                }
                return ret;
            }
            catch (Exception ex)
            {
                if (row.IsError == false && _hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, TriggerEventEnum.SAVE_TO_DEST_SVR.ToString(), row);
                }
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                if (ex.InnerException != null)
                    row.ErrorMsg += "\nInnerException: " + ex.InnerException.Message;
                _query.AddLog(LogItem.Error(ex));
                if (ret == SaveStatusEnum.Error)
                {
                    return ret;
                }
                return ret == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
            }
        }

        //Insert
        bool InsertToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            // Builds one parameterised INSERT from the row's checked insert columns. It always
            // returns true, and any failure reaches the caller as an exception. A row without
            // insert fields skips the statement but still has its old values reset at the end.
            if (sqlDataRow.HasInsertField)
            {
                string sqlFields = "";
                string sqlDatas = "";
                Dictionary<string, object> parms = new Dictionary<string, object>();
                foreach (var col in sqlDataRow.ColumnDatas)
                {
                    // `IsValidInsert` can leave out a column even when the column is checked for
                    // insert.
                    if (col.D.IsChecked && col.D.IsInsertChecked && IsValidInsert(col, sqlDataRow))
                    {
                        // The first check covers the user's "not null" flag. The next check covers
                        // columns that are NOT NULL in the destination table itself.
                        if (col.D.IsInsertNotNullChecked && col.MongoDataValue == null)
                        {
                            throw new Exception("Column " + col.D.SelectedFieldItemText + " is required");
                        }
                        if (col.MongoDataValue == null && destDataServer.NotNullColumns.Contains(col.D.SelectedFieldItemText))
                        {
                            throw new Exception("Column " + col.D.SelectedFieldItemText + " is required");
                        }
                        // Identity columns are left out of the statement, since SQL Server
                        // generates their values.
                        if (destDataServer.IdentityColumns.Contains(col.D.SelectedFieldItemText)) continue;
                        // Each field is bracketed and paired with a parameter named "@" plus the
                        // field name, so the values never go into the SQL text.
                        sqlFields += $"[{col.D.SelectedFieldItemText}],";
                        sqlDatas += "@" + col.D.SelectedFieldItemText + ",";
                        // Columns listed in `DateTimeZoneColumns` are sent in UTC. A null value
                        // becomes the current UTC time, and any other value must be a `DateTime`,
                        // or the cast throws.
                        if (destDataServer.DateTimeZoneColumns.Contains(col.D.SelectedFieldItemText))
                            parms.Add("@" + col.D.SelectedFieldItemText, col.MongoDataValue == null ? DateTime.Now.ToUniversalTime() : ((DateTime)col.MongoDataValue).ToUniversalTime());
                        else
                            parms.Add("@" + col.D.SelectedFieldItemText, col.MongoDataValue);
                    }
                }
                // The trailing commas are removed. For example, "[a],[b]," becomes "[a],[b]" and
                // "@a,@b," becomes "@a,@b". If no column qualified, no statement runs.
                if (sqlFields.Length > 0)
                {
                    sqlFields = sqlFields.Substring(0, sqlFields.Length - 1);
                    sqlDatas = sqlDatas.Substring(0, sqlDatas.Length - 1);
                    // The destination table name comes from `CollectionName`.
                    string query = string.Format("INSERT INTO {0}({1}) VALUES({2})", _query.MongoDBConnectionInfo.CollectionName, sqlFields, sqlDatas);
                    // When the key column is an identity column, `SCOPE_IDENTITY()` is appended so
                    // the same call returns the generated id.
                    if (destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn))
                    {
                        query += ";SELECT SCOPE_IDENTITY();";
                        long id = SQLServerHelper.InsertWidthIdentity(query, destDataServer._sqlConnection, parms);
                        //update key data
                        foreach (var col in sqlDataRow.ColumnDatas)
                        {
                            // The generated id is written back into the row's key column,
                            // converted with the mapped field's data type. Columns with
                            // `MappingColumnIdx` -1 have no mapping and are skipped.
                            if (destDataServer.IdentityColumns.Contains(col.D.SelectedFieldItemText) && col.D.SelectedFieldItemText == destDataServer.KeyColumn)
                            {
                                MappingColumnInfo m = col.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[col.D.MappingColumnIdx];
                                if (m != null)
                                {
                                    col.MongoDataValue = GetSQLValueByType(m.MongoFieldDataType, id.ToString());
                                    // Setting the old value as well keeps the key's current and
                                    // previous values equal after the insert.
                                    col.OldMongoDataValue = col.MongoDataValue;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        SQLServerHelper.ExecuteNonQuery(query, destDataServer._sqlConnection, parms);
                    }
                }
            }
            //clean data
            foreach (var col in sqlDataRow.ColumnDatas)
            {
                // Every checked column has its old value reset to its current value, whether or
                // not it was part of the insert.
                if (col.D.IsChecked)
                {
                    col.OldMongoDataValue = col.MongoDataValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Adjusts `LastOrderValue` only when there was a previous value, `ServerType` is 4, and
        /// both values are `DateTime`. The markers inside `ServerName` choose the rule that
        /// applies.
        /// </summary>
        void FixLastOrderDateValue(object beforeOrderValue)
        {
            if (beforeOrderValue != null)
            {
                switch (_query.SQLConnectionInfo.ServerType)
                {
                    case 4:
                        if (_query.LastOrderValue.GetType() == typeof(DateTime) && beforeOrderValue.GetType() == typeof(DateTime))
                        {
                            // With [toOrderDate], a new value on the same calendar day as the old
                            // one becomes midnight of the next day. For example, old 10:00 and new
                            // 18:00 on day D give 00:00 on day D+1.
                            if (_query.SQLConnectionInfo.ServerName.Contains("[toOrderDate]"))
                            {
                                if (((DateTime)beforeOrderValue).Date == ((DateTime)_query.LastOrderValue).Date)
                                {
                                    _query.LastOrderValue = ((DateTime)beforeOrderValue).Date.AddDays(1);
                                    // Returning here means [toNowDate] is checked only when the
                                    // days differ or [toOrderDate] is absent.
                                    return;
                                }
                            }
                            if (_query.SQLConnectionInfo.ServerName.Contains("[toNowDate]"))
                            {
                                // With [toNowDate], the resume point becomes local midnight
                                // tomorrow, whatever the row's value was.
                                _query.LastOrderValue = DateTime.Now.Date.AddDays(1);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the existing MongoDB document for a row. It returns null when none exists, and
        /// sets `keyIsNullOrEmpty` when no key parameters can be built. With priority columns it
        /// filters and ranks several matches. With `AllowUpdateMulti` it keeps every match on the
        /// row. Otherwise it asks for a single document.
        /// </summary>
        BsonDocument FindMongoDataByKey(RowInfo sqlDataRow, MongoDbCollection dbCollection, out bool keyIsNullOrEmpty)
        {
            keyIsNullOrEmpty = false;
            // In a Main query run with no update fields, every row is an insert, so no lookup is
            // done.
            if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField)
            {
                return null;
            }
            // A null result means the row's key is missing or empty, and the caller turns that
            // into InsertError.
            Dictionary<string, object> queryParms = GetFindQueryParms(sqlDataRow);
            if (queryParms == null)
            {
                keyIsNullOrEmpty = true;
                return null;
            }
            if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
            {
                // When priority columns are set, every matching document is fetched so the
                // priorities can choose among them.
                List<BsonDocument> mongoDatas = dbCollection.FindAll(queryParms);
                if (mongoDatas == null)
                {
                    return null;
                }
                else if (mongoDatas.Count > 1)
                {
                    if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
                    {
                        // All matches are kept on the row only when multi-update is allowed. They
                        // are stored before the sort, but the sort reorders this same list.
                        sqlDataRow.MultiRowData = mongoDatas;
                    }
                    foreach (var prio in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                    {
                        // Priority type 6 sorts the matches in descending order by that field,
                        // using an exchange sort. Values 3, 7, 5 end up as 7, 5, 3. Documents
                        // without the field, or whose types cannot be compared, stay where they
                        // are.
                        if (prio.SelectedIndex == 6)
                        {
                            for (int i = 0; i < mongoDatas.Count; i++)
                            {
                                for (int j = i + 1; j < mongoDatas.Count; j++)
                                {
                                    BsonDocument oldItem = mongoDatas[i];
                                    BsonDocument newItem = mongoDatas[j];
                                    BsonValue oldValue;
                                    BsonValue newValue;
                                    if (oldItem.TryGetValue(prio.Text, out oldValue) && newItem.TryGetValue(prio.Text, out newValue))
                                    {
                                        bool swap = false;
                                        // Only DateTime, Timestamp, Int32, Int64 and Double values
                                        // of the same type are compared, plus Int32/Int64 pairs.
                                        // Any other combination leaves `swap` false.
                                        if (oldValue.BsonType == newValue.BsonType)
                                        {
                                            switch (oldValue.BsonType)
                                            {
                                                case BsonType.DateTime: swap = oldValue.AsBsonDateTime < newValue.AsBsonDateTime; break;
                                                case BsonType.Timestamp: swap = oldValue.AsBsonTimestamp < newValue.AsBsonTimestamp; break;
                                                case BsonType.Int32: swap = oldValue.AsInt32 < newValue.AsInt32; break;
                                                case BsonType.Int64: swap = oldValue.AsInt64 < newValue.AsInt64; break;
                                                case BsonType.Double: swap = oldValue.AsDouble < newValue.AsDouble; break;
                                            }
                                        }
                                        else if (oldValue.BsonType == BsonType.Int32 && newValue.BsonType == BsonType.Int64)
                                        {
                                            swap = oldValue.AsInt32 < newValue.AsInt64;
                                        }
                                        else if (oldValue.BsonType == BsonType.Int64 && newValue.BsonType == BsonType.Int32)
                                        {
                                            swap = oldValue.AsInt64 < newValue.AsInt32;
                                        }
                                        if (swap)
                                        {
                                            var temp = oldItem;
                                            mongoDatas[i] = mongoDatas[j];
                                            mongoDatas[j] = temp;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The first document, in the sorted order, that passes every filter priority
                    // is returned. Types 6 and 7, and priorities without `ExData`, do not filter.
                    foreach (var item in mongoDatas)
                    {
                        bool isMatch = true;
                        foreach (var prio in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                        {
                            if (prio.SelectedIndex != 6 &&
                                prio.SelectedIndex != 7 && prio.ExData != null)
                            {
                                // A document without the field is not rejected by this priority. A
                                // field holding BSON null is rejected.
                                if (item.TryGetValue(prio.Text, out BsonValue itemValue))
                                {
                                    if (itemValue.BsonType == BsonType.Null)
                                    {
                                        isMatch = false;
                                    }
                                    else
                                    {
                                        // Comparisons use the trimmed, lower-cased string forms,
                                        // so "10" sorts before "9". Type 1 keeps documents below
                                        // `ExData`, 2 keeps those above, 3 keeps those at or
                                        // above, 4 keeps those at or below, 5 keeps those not
                                        // equal, and any other type keeps equal ones.
                                        switch (prio.SelectedIndex)
                                        {
                                            case 1:
                                                if (itemValue.RawValue.ToString().Trim().ToLower().CompareTo(prio.ExData.ToString().Trim().ToLower()) < 0)
                                                {
                                                    // Here `continue` moves on to the next priority and
                                                    // leaves `isMatch` true. Falling through clears it.
                                                    continue;
                                                }
                                                isMatch = false;
                                                break;
                                            case 2:
                                                if (itemValue.RawValue.ToString().Trim().ToLower().CompareTo(prio.ExData.ToString().Trim().ToLower()) > 0)
                                                {
                                                    continue;
                                                }
                                                isMatch = false;
                                                break;
                                            case 3:
                                                if (itemValue.RawValue.ToString().Trim().ToLower().CompareTo(prio.ExData.ToString().Trim().ToLower()) >= 0)
                                                {
                                                    continue;
                                                }
                                                isMatch = false;
                                                break;
                                            case 4:
                                                if (itemValue.RawValue.ToString().Trim().ToLower().CompareTo(prio.ExData.ToString().Trim().ToLower()) <= 0)
                                                {
                                                    continue;
                                                }
                                                isMatch = false;
                                                break;
                                            case 5:
                                                if (itemValue.RawValue.ToString().Trim().ToLower() != prio.ExData.ToString().Trim().ToLower())
                                                {
                                                    continue;
                                                }
                                                isMatch = false;
                                                break;
                                            default:
                                                if (itemValue.RawValue.ToString().Trim().ToLower() != prio.ExData.ToString().Trim().ToLower())
                                                {
                                                    isMatch = false;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        if (isMatch)
                        {
                            return item;
                        }
                    }
                    // When no document passes every filter, the first one in sorted order is used.
                    return mongoDatas[0];
                }
                else if (mongoDatas.Count > 0)
                {
                    return mongoDatas[0];
                }
                return null;
            }
            // Without priority columns, multi-update still needs every match. All matches are
            // stored on the row when there is more than one, and the first is returned.
            if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
            {
                List<BsonDocument> mongoDatas = dbCollection.FindAll(queryParms);
                if (mongoDatas.Count > 1)
                {
                    sqlDataRow.MultiRowData = mongoDatas;
                    return mongoDatas[0];
                }
                else if (mongoDatas.Count > 0)
                {
                    return mongoDatas[0];
                }
                return null;
            }
            else
            {
                // In the plain case, a single document or null is returned.
                return dbCollection.FindOne(queryParms);
            }
        }
    }
}
