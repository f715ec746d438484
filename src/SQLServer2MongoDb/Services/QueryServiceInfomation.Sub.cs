/*
 * Runs a child query for the parent's current SQL row, frees per-row objects, shows sync progress
 * from a background thread, and removes or flags destination records whose source rows are gone.
 * RunSubQuery builds row data from the parent's _parentSQLData or through a condition filter, then
 * runs the before-row step. It then either reuses the last saved result when the first row's
 * values are unchanged, saves the rows to the destination, or, for Data queries, hands back the
 * raw SQL row. Every outcome lands in columnInfo.SubQueryMongoData for the parent to read.
 * RunDataIntegrity compares destination records with source values and passes each miss to
 * UpdateDataIntegrity, which deletes or marks it according to the destination server type.
 * _isRunning ends loops early, and _mongoDbCollection is borrowed from the parent and cleared when
 * the run ends.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Sub-query support
    /// </summary>
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Query, parent sql row data
        /// </summary>
        public void RunSubQuery(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> _selectColumnNames)
        {
            // Only created for query types other than Data; for Data queries it stays null.
            DestDataServer mongoDb = null;

            try
            {
                _query.AddLog(LogItem.Info("Start run sub query..."));

                // Borrows the parent's collection for the length of this run; the finally block
                // sets it back to null.
                this._mongoDbCollection = parentQuery._mongoDbCollection;
                this.selectColumnNames = _selectColumnNames;

                // Without the parent's current row there is nothing to build sub rows from. The
                // exception is caught below, logged, and also passed to the parent when it has a
                // catch-all trigger.
                if (parentQuery._parentSQLData == null) { throw new Exception("RunSubQuery parent sql data is null"); }

                // A manager left over from an earlier run is released first, so its BaseColumnData
                // array is emptied before a new manager is built for the given select columns.
                if (this._columnDataManager != null) { this.ReleaseColumnDataObj(); }
                this._columnDataManager = new ColumnDataManager(this._query.MappingInfo, _selectColumnNames) { Query = _query };

                RowInfo subRowInfo = null;
                // When the column's converter turns on the condition filter, rows are fetched
                // through GetSQLDataByConditionFilter. Otherwise the parent's row and its
                // one-to-many id are turned into row info directly.
                if (columnInfo.EnableConverter && columnInfo.ConverterFunction.IsVisibileConditionFilter)
                {
                    subRowInfo = this.GetSQLDataByConditionFilter(parentQuery, columnInfo, sessionId, this._columnDataManager);
                }
                else
                {
                    subRowInfo = RowInfoHelper.Create(parentQuery._parentSQLData, this._query, parentQuery._oneToManySubQueryId, this._columnDataManager);
                }

                this.UpdateExtParam(null);

                // execute row before
                if (subRowInfo.SubRowInfos != null && subRowInfo.SubRowInfos.Count > 0)
                {
                    foreach (var r in subRowInfo.SubRowInfos)
                    {
                        this.ExecuteRowBefore(r);
                    }
                }
                else
                {
                    this.ExecuteRowBefore(subRowInfo);
                }

                // The first row stands in for the whole result, both in the cache check and as the
                // cached value. With three sub rows, only row 0 is compared with
                // _lastRunSubQueryData.
                RowInfo _firstSubRowInfo = subRowInfo.SubRowInfos != null && subRowInfo.SubRowInfos.Count > 0 ? subRowInfo.SubRowInfos[0] : subRowInfo;

                // Reuse applies only to Sub queries, and only after an earlier run has filled both
                // cached fields, which happens only when that run saved without errors.
                if (this._query.Query.QueryType == SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Sub && _lastRunSubQueryData != null && _firstSubRowInfo != null && _lastRunSubQueryDyData != null)
                {
                    // When the values match the last run, the saved data is reused instead of
                    // being written again. Its __saveStatus, when present, becomes Update, and the
                    // method returns early; the finally block still runs.
                    if (_firstSubRowInfo.EqualValues(this._lastRunSubQueryData))
                    {
                        var colDataSub = this._lastRunSubQueryDyData as IDictionary<string, object>;
                        if (colDataSub != null && colDataSub.ContainsKey("__saveStatus"))
                        {
                            colDataSub["__saveStatus"] = SaveStatusEnum.Update;
                        }

                        columnInfo.SubQueryMongoData = this._lastRunSubQueryDyData;
                        return;
                    }
                }

                // check save data to dest data server
                if (this._query.Query.QueryType != QueryTypeEnum.Data)
                {
                    // A new destination connection is opened on each run, and its collection
                    // replaces the one borrowed from the parent.
                    mongoDb = new DestDataServer(this._query);
                    this._mongoDbCollection = mongoDb._mongoDbCollection;

                    bool hasEror = false;
                    // save to dest data server
                    if (subRowInfo.SubRowInfos != null && subRowInfo.SubRowInfos.Count > 0)
                    {
                        // A multi-row result becomes a list with one dynamic document per sub row,
                        // in the same order as SubRowInfos.
                        columnInfo.SubQueryMongoData = new List<object>();

                        foreach (var _subRowInfo in subRowInfo.SubRowInfos)
                        {
                            var saveStatus = this.SaveToDestDataServer(_subRowInfo, mongoDb);

                            // Any status other than DoNone or Update counts as an error, which
                            // stops the cache from being refreshed. The row's document is still
                            // added to the list.
                            if (saveStatus != SaveStatusEnum.DoNone && saveStatus != SaveStatusEnum.Update) { hasEror = true; }

                            ((List<object>)columnInfo.SubQueryMongoData).Add(_subRowInfo.GetDynamicMongoData(saveStatus));
                        }
                    }
                    else
                    {
                        var saveStatus = this.SaveToDestDataServer(subRowInfo, mongoDb);
                        if (saveStatus != SaveStatusEnum.DoNone && saveStatus != SaveStatusEnum.Update) { hasEror = true; }

                        // A single row is stored as one document rather than a list, so readers of
                        // SubQueryMongoData must handle both shapes.
                        columnInfo.SubQueryMongoData = subRowInfo.GetDynamicMongoData(saveStatus);
                    }

                    // save last sql data
                    if (!hasEror)
                    {
                        // The cache is refreshed only when every row saved as DoNone or Update. A
                        // partly failed result is therefore written again on the next run instead
                        // of being reused.
                        this._lastRunSubQueryData = _firstSubRowInfo;
                        this._lastRunSubQueryDyData = columnInfo.SubQueryMongoData;
                    }
                }
                else { columnInfo.SubQueryMongoData = subRowInfo.SQLServerRowData; }
            }
            catch (Exception ex)
            {
                // The error goes to the parent's catch-all handler, tagged "SUB_QUERY", only when
                // the parent has one. In every case it is logged and not rethrown, so
                // SubQueryMongoData keeps whatever was assigned before the failure.
                if (parentQuery._hasTriggerCatchAllErr)
                {
                    parentQuery.HandleTriggerCatchErr(new Exception("Run sub query " + this._query.Query.Name + " fail: " + ex.Message), "SUB_QUERY");
                }

                this._query.AddLog(LogItem.Error(ex));
            }
            finally
            {
                // _isRunning is cleared under _lockCS after success, after an early return from
                // the cache and after failure alike.
                lock (this._lockCS)
                {
                    this._isRunning = false;
                }

                // Drops the collection reference, so the sub query holds none between runs; the
                // next run takes it from the parent again.
                this._mongoDbCollection = null;

                this._query.AddLog(LogItem.Info("End run sub query..."));
            }
        }

        #region Helper

        /// <summary>
        /// Starts a background thread that runs a full collection three times, each followed by
        /// waiting for finalizers, after pauses of 100, 200 and 500 ms. The caller does not wait,
        /// and the thread does not keep the process alive.
        /// </summary>
        private void CollectMemory()
        {
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(100);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                System.Threading.Thread.Sleep(200);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                System.Threading.Thread.Sleep(500);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Copies each column's SQL name, selected field text, SQL value and destination value,
        /// plus the row's error flag, into a flat array the same length as ColumnDatas. This way
        /// the values survive after ReleaseRowInfo clears the row.
        /// </summary>
        private SimpleColumnData[] GetTriggerRowData(RowInfo rowInfo)
        {
            SimpleColumnData[] trigCols = new SimpleColumnData[rowInfo.ColumnDatas.Length];
            short i = 0; foreach (var col in rowInfo.ColumnDatas)
            {
                trigCols[i++] = new SimpleColumnData(
                    col.D.SQLColumnName,
                    col.D.SelectedFieldItemText,
                    col.SQLDataValue,
                    col.MongoDataValue,
                    rowInfo.IsError);
            }

            return trigCols;
        }

        /// <summary>
        /// Nulls each entry of BaseColumnData, then the array, then the manager itself. Both
        /// _columnDataManager and its array must be non-null; RunSubQuery checks the manager before
        /// calling.
        /// </summary>
        private void ReleaseColumnDataObj()
        {
            for (short i = 0; i < this._columnDataManager.BaseColumnData.Length; i++)
            {
                this._columnDataManager.BaseColumnData[i] = null;
            }
            this._columnDataManager.BaseColumnData = null;
            this._columnDataManager = null;
        }

        /// <summary>
        /// When isStore and isNeedStorageAllData are both true, a snapshot is added to
        /// storageTriggerAllData first, because the clearing below removes the values the snapshot
        /// copies.
        /// </summary>
        private void ReleaseRowInfo(RowInfo rowInfo, bool isStore = true)
        {
            if (isStore && this.isNeedStorageAllData)
            {
                this.storageTriggerAllData.Add(this.GetTriggerRowData(rowInfo));
            }

            if (rowInfo.SubRowInfos != null)
            {
                rowInfo.SubRowInfos.Clear();
                rowInfo.SubRowInfos = null;
            }
            if (rowInfo.ColumnDatas != null)
            {
                // Each column data entry is emptied and then dropped, so every entry must be
                // non-null.
                for (short j = 0; j < rowInfo.ColumnDatas.Length; j++)
                {
                    rowInfo.ColumnDatas[j].D = null;
                    rowInfo.ColumnDatas[j].SQLDataValue = null;
                    rowInfo.ColumnDatas[j].MongoDataValue = null;
                    rowInfo.ColumnDatas[j].OldMongoDataValue = null;
                    rowInfo.ColumnDatas[j] = null;
                }

                rowInfo.ColumnDatas = null;
            }
            rowInfo.MultiRowData = null;
            rowInfo.SQLServerRowData = null;
            rowInfo.LastSubQueryMongoData = null;
            // The row id is reset to 0 and the remaining row fields are nulled, so the row object
            // no longer holds its data.
            rowInfo._RowId = 0;
            rowInfo.MongoId = null;
            rowInfo = null;
        }

        /// <summary>
        /// Update sync item count
        /// </summary>
        private void StartThreadUpdateSyncCount()
        {
            // Only one updater thread runs at a time: while the flag is set, repeat calls return
            // at once.
            if (this._isStartThreadUpdateSyncCount) { return; }

            this._isStartThreadUpdateSyncCount = true;
            this._updateSyncCountThread = new System.Threading.Thread(() =>
            {
                // The local count starts at 1, so a run whose count is still 1 shows nothing until
                // the count changes. A count of 0 differs from 1, so it is shown on the first
                // tick.
                int _syncItemCount = 1;
                while (this._isStartThreadUpdateSyncCount)
                {
                    // Polls every 200 ms and updates the status only when the count has changed.
                    // With totalRowNeedSync above 0 it shows, for example, "Syncing 40/100 items";
                    // otherwise "Syncing 40 items".
                    System.Threading.Thread.Sleep(200);
                    if (this.syncCount != _syncItemCount)
                    {
                        _syncItemCount = this.syncCount;

                        if (this.totalRowNeedSync > 0)
                        {
                            this._query.UpdateQueryStatusText(string.Format("Syncing {0}/{1} items", _syncItemCount, this.totalRowNeedSync), false, false);
                        }
                        else
                        {
                            this._query.UpdateQueryStatusText(string.Format("Syncing {0} items", _syncItemCount), false, false);
                        }
                    }
                }
            });
            this._updateSyncCountThread.IsBackground = true;
            this._updateSyncCountThread.Start();
        }

        private void StopThreadUpdateSyncCount()
        {
            // Only clears the flag. The thread sees it within about one 200 ms tick and leaves its
            // loop; nothing waits for it to finish.
            this._isStartThreadUpdateSyncCount = false;
        }

        /// <summary>
        /// Does anything only while _isRunning is set and integrity checking is enabled. mongoDb is
        /// passed by ref, so a connection opened here is returned to the caller. Outside folder
        /// sync, the caller's sqlDataValues are the source rows.
        /// </summary>
        private void RunDataIntegrity(ref DestDataServer mongoDb, List<Dictionary<string, dynamic>> sqlDataValues, ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
        {
            if (this._isRunning && this._query.Query.DataIntegrity.Enable)
            {
                try
                {
                    this._query.AddLog(LogItem.Normal("Get data integrity..."));

                    if (mongoDb == null)
                    {
                        mongoDb = new DestDataServer(this._query);
                    }

                    List<MongoDataValueCls> mongoData = null;

                    // In folder sync, destination records are read first, because the first
                    // record's values and the custom filter are passed to GetDeleteSQLDataValue.
                    // Its batches are appended until it returns null or the run stops.
                    if (this._query.SQLConnectionInfo.IsFolderSync)
                    {
                        mongoData = this.GetDataIntegrity(mongoDb);
                        if (mongoData == null)
                        {
                            this._query.AddLog(LogItem.Info("No data for integrity"));
                            return;
                        }

                        // Get deleted files data
                        sqlDataValues = new List<Dictionary<string, dynamic>>();

                        while (true)
                        {
                            var _sqlDataValues = this.GetDeleteSQLDataValue(mongoData[0].MongoValues, customFilter);
                            if (_sqlDataValues == null || !this._isRunning)
                            {
                                break;
                            }
                            else
                            {
                                foreach (var s in _sqlDataValues)
                                {
                                    sqlDataValues.Add(s);
                                }
                            }
                        }

                        // remove sync file
                        this._syncedFiles = null;
                    }

                    if (!this._isRunning)
                        return;

                    // An empty source list ends the pass with no deletions, even when destination
                    // records exist.
                    if (sqlDataValues == null || sqlDataValues.Count == 0)
                    {
                        this._query.AddLog(LogItem.Info("No data for integrity"));
                        return;
                    }

                    // Outside folder sync, destination records are read only after source data has
                    // been confirmed, so the read is skipped when there is nothing to compare.
                    if (!this._query.SQLConnectionInfo.IsFolderSync)
                    {
                        mongoData = this.GetDataIntegrity(mongoDb);
                        if (mongoData == null || !this._isRunning)
                        {
                            this._query.AddLog(LogItem.Info("No data for integrity"));
                            return;
                        }
                    }

                    this._query.AddLog(LogItem.Info(string.Format("Checking deleted {0} records - {1} documents", sqlDataValues.Count, mongoData.Count)));
                    this._query.AddLog(LogItem.Info("Start checking deleted {0} doucments", mongoData.Count));

                    // compare
                    int totalDeleted = 0;
                    int current = 0;
                    int total = mongoData.Count;
                    // Walks the destination records from last to first while the progress counter
                    // counts up. With 5 records, i runs from 4 to 0 and the status shows 1/5
                    // through 5/5.
                    for (int i = mongoData.Count - 1; i >= 0; i--)
                    {
                        if (!this._isRunning)
                            break;

                        current++;
                        this._query.UpdateQueryStatusText(string.Format("Checking deleted {0}/{1} documents", current, total), false, false);

                        try
                        {
                            var mData = mongoData[i];
                            // Records without a FirstValueKey are skipped: they are neither
                            // compared nor deleted.
                            if (mData.FirstValueKey != null)
                            {
                                bool isExists = false;
                                // A record exists when some source row matches all of its
                                // MongoValues keys, and the first full match ends the search. A
                                // source row missing one of those keys throws; the inner catch
                                // logs it and the record is left in place.
                                for (int j = sqlDataValues.Count - 1; j >= 0; j--)
                                {
                                    var mssData = sqlDataValues[j];

                                    bool isSame = true;
                                    foreach (var val in mData.MongoValues)
                                    {
                                        // Oracle and MySQL sources are compared by their string
                                        // forms; other servers use object equality. With
                                        // EnableDebug on, the first pair is logged and the loop
                                        // breaks with isSame still true, so that row counts as a
                                        // match.
                                        if (this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle ||
                                            this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
                                        {
                                            if (this._query.Query.DataIntegrity.EnableDebug)
                                            {
                                                this._query.AddLog(LogItem.Info(mssData[val.Key].ToString() + " = " + val.Value.ToString()));
                                                break;
                                            }

                                            if (!Util.Util.IsEqualString(mssData[val.Key], val.Value))
                                            {
                                                isSame = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (!Util.Util.IsEqualObject(mssData[val.Key], val.Value))
                                            {
                                                isSame = false;
                                                break;
                                            }
                                        }
                                    }

                                    if (isSame)
                                    {
                                        isExists = true;
                                        break;
                                    }
                                }

                                // A record with no matching source row goes to
                                // UpdateDataIntegrity. The counter goes up whether or not the
                                // delete or update actually changed anything.
                                if (!isExists)
                                {
                                    this.UpdateDataIntegrity(mData, mongoDb);
                                    totalDeleted++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error on one record is logged, and the loop moves on to the next
                            // record.
                            this._query.AddLog(LogItem.Error(ex));
                        }
                    }

                    this._query.AddLog(LogItem.Normal("Check delete done:"));
                    this._query.AddLog(LogItem.NorTimeNormal("Delete success: \t{0} items", totalDeleted));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // "Sync done" is set even after an early return or an exception, but only when
                    // the pass was enabled and running when it was entered.
                    this._query.UpdateQueryStatusText("Sync done", true, true);
                }
            }
        }

        /// <summary>
        /// Acts on the record according to the destination server type. With AddFieldToCollection
        /// it marks the record as deleted; otherwise it removes it. Types other than MongoDB, SQL
        /// Server and MySQL do nothing. Log lines read MongoValues[FirstValueKey], so that key must
        /// be present.
        /// </summary>
        private void UpdateDataIntegrity(MongoDataValueCls data, DestDataServer mongoDb)
        {
            switch (this._query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    if (this._query.Query.DataIntegrity.AddFieldToCollection)
                    {
                        // Builds an update setting DeletedField to true and deleted_at to local
                        // time, applied to the record whose id is cast to ObjectId. The update
                        // counts as a success only when ModifiedCount is above 0.
                        var d = new MongoDB.Bson.BsonDocument();
                        d.Add(this._query.Query.DataIntegrity.DeletedField, MongoDB.Bson.BsonValue.Create(true));
                        d.Add("deleted_at", MongoDB.Bson.BsonValue.Create(DateTime.Now));
                        var res = mongoDb._mongoDbCollection.UpdateOne((MongoDB.Bson.ObjectId)data.MongoId, d);
                        if (res.ModifiedCount > 0)
                        {
                            this._query.AddLog(LogItem.Success(_query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + Newtonsoft.Json.JsonConvert.SerializeObject(res)));
                        }
                        d = null;
                    }
                    else
                    {
                        // Removes the record by its ObjectId, which counts as a success only when
                        // DeletedCount is above 0.
                        var res = mongoDb._mongoDbCollection.DeleteOne((MongoDB.Bson.ObjectId)data.MongoId);
                        if (res.DeletedCount > 0)
                        {
                            this._query.AddLog(LogItem.Success(_query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + Newtonsoft.Json.JsonConvert.SerializeObject(res)));
                        }
                    }
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    if (this._query.Query.DataIntegrity.AddFieldToCollection)
                    {
                        // The table name and column names go into the statement text in square
                        // brackets, while the values go in as parameters named after the columns.
                        // The deleted field is set to 1. Any ret of 0 or more is logged as a
                        // success, including when no rows were affected.
                        string updateStatement = string.Format("UPDATE {0} set [{1}] = @{1} WHERE [{2}] = @{2}", this._query.MongoDBConnectionInfo.CollectionName,
                            this._query.Query.DataIntegrity.DeletedField,
                            mongoDb.KeyColumn);

                        Dictionary<string, dynamic> parameters = new Dictionary<string, dynamic>();
                        parameters.Add("@" + this._query.Query.DataIntegrity.DeletedField, 1);
                        parameters.Add("@" + mongoDb.KeyColumn, data.MongoId);
                        int ret = SQLServerHelper.UpdateOne(updateStatement, mongoDb._sqlConnection, parameters);
                        if (ret >= 0)
                        {
                            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + ret.ToString()));
                        }
                    }
                    else
                    {
                        // Deletes by the key column with the record id as the parameter; ret of 0
                        // or more is logged as a success.
                        string deleteStatement = string.Format("DELETE {0} WHERE [{1}] = @{1}", this._query.MongoDBConnectionInfo.CollectionName,
                            mongoDb.KeyColumn);
                        Dictionary<string, dynamic> parameters = new Dictionary<string, dynamic>();
                        parameters.Add("@" + mongoDb.KeyColumn, data.MongoId);
                        int ret = SQLServerHelper.ExecuteNonQuery(deleteStatement, mongoDb._sqlConnection, parameters);
                        if (ret >= 0)
                        {
                            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + Newtonsoft.Json.JsonConvert.SerializeObject(ret)));
                        }
                    }
                    break;
                case (int)ServerTypeEnum.MySQL:
                    if (this._query.Query.DataIntegrity.AddFieldToCollection)
                    {
                        // Same as the SQL Server branch, but the names are quoted with backticks
                        // and the statement runs through MySQLHelper on the MySQL connection.
                        string updateStatement = string.Format("UPDATE `{0}` set `{1}` = @{1} WHERE `{2}` = @{2}", this._query.MongoDBConnectionInfo.CollectionName,
                            this._query.Query.DataIntegrity.DeletedField,
                            mongoDb.KeyColumn);
                        Dictionary<string, dynamic> parameters = new Dictionary<string, dynamic>();
                        parameters.Add("@" + this._query.Query.DataIntegrity.DeletedField, 1);
                        parameters.Add("@" + mongoDb.KeyColumn, data.MongoId);
                        int ret = MySQLHelper.UpdateOne(updateStatement, mongoDb._mysqlConnection, parameters);
                        if (ret >= 0)
                        {
                            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + ret.ToString()));
                        }
                    }
                    else
                    {
                        // Deletes by the key column through MySQLHelper; ret of 0 or more is
                        // logged as a success.
                        string deleteStatement = string.Format("DELETE FROM `{0}` WHERE `{1}` = @{1}", this._query.MongoDBConnectionInfo.CollectionName,
                            mongoDb.KeyColumn);
                        Dictionary<string, dynamic> parameters = new Dictionary<string, dynamic>();
                        parameters.Add("@" + mongoDb.KeyColumn, data.MongoId);
                        int ret = MySQLHelper.ExecuteNonQuery(deleteStatement, mongoDb._mysqlConnection, parameters);
                        if (ret >= 0)
                        {
                            this._query.AddLog(LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
                        }
                        else
                        {
                            this._query.AddLog(LogItem.Error("Delete fail: " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString() + ", " + Newtonsoft.Json.JsonConvert.SerializeObject(ret)));
                        }
                    }
                    break;
            }
        }

        #endregion Helper
    }
}
