/*
 * Runs one synchronization of a configured query from its source into its destination, and blocks
 * the caller until every pass and the cleanup are done. Run first rejects a call made while a sync
 * is already under way, then resets per-run fields and works out the feature flags for triggers,
 * fast export, memory optimization, data integrity and threading. It then loops: each pass fetches
 * unsynced data and processes the rows in one of three ways, either in the calling thread, split
 * across parallel tasks, or through callbacks handed to GetDataNotYetSync in memory-optimized
 * mode, and ends with a logged summary. Only folder sync makes the loop repeat, once per file.
 * After the loop Run exports files, checks data integrity and calls the after-triggers, and its
 * finally block always clears shared state, closes the destination and runs the follow-up queries.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// isRunByUser controls extra logging and some immediate saves of query details. isRunByApi
        /// only changes the opening log line. customFilter is passed on to data fetching and to
        /// every trigger call, and the before-each-item trigger may replace it. Exceptions from the
        /// body are logged and rethrown, and the finally block runs in every case.
        /// </summary>
        public void Run(bool isRunByUser, bool isRunByApi = false, CustomQueryFilter customFilter = null)
        {
            // A call made while _isSyncing is set throws at once, before any field is reset, so
            // the run already under way keeps its state.
            if (_isSyncing)
            {
                throw new Exception("Query is running");
            }
            // Holds the per-task destination clones. Because it is a local, it is built once on
            // the first multi-task pass and reused by later folder passes of the same run.
            DestDataServer[] _dataSAsyncs = null;

            // Clears values left by a previous run. A leftover pending batch order value would
            // otherwise be committed in afterSync, and a stale fast-export path would be handed to
            // triggers.
            _lastOrderMultipleValue = null;
            _fastExportFilePath = null;
            // Start time for the duration that the finally block logs.
            var timeRun = DateTime.Now;
            // Also called at the top of each pass and before the rows of a pass are processed.
            _query.UpdateWhenQueryRunning();
            // Declared outside the try so that the finally block can release whatever rows remain
            // if the body throws partway through.
            List<RowInfo>? rows = null;
            try
            {
                // Both flags are raised together under _lockCS, the same lock the finally block
                // uses to clear them.
                lock (_lockCS)
                {
                    _isRunning = true;
                    _isSyncing = true;
                }

                if (isRunByApi)
                {
                    _query.AddLog(LogItem.Normal("Run query by api"));
                }
                else
                {
                    _query.AddLog(LogItem.Normal("Get data not yet sync"));
                }
                // Each run gets a new session id. The folder-sync file fields and both failure
                // flags are reset so that no result of the previous run carries into this one.
                _runSessionId = Guid.NewGuid();
                _syncingFilePath = null;
                _currentSyncingFilePath = null;
                _syncingFiles = null;
                _getSyncDataFailed = false;
                _syncDataFailed = false;
                // For CSV or Excel sources read from a folder, the list of files synced during the
                // run is cleared when the connection is set not to keep it, so every file can be
                // picked again. The finally block repeats this clearing.
                if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
                {
                    if (_query.SQLConnectionInfo.IsFolderSync)
                    {
                        if (_query.SQLConnectionInfo.IsNotSaveFileSyncedToMemory(_query.Query.Id))
                        {
                            _query.AddLog(LogItem.Normal("Clear runtime synced files"));
                            _query.SQLConnectionInfo.ClearRunTimeFileSynced(_query.Query.Id);
                        }
                    }
                }
               
                // Blocks the calling thread for one second on every run, before the sub-queries
                // are flagged and the status text changes.
                Thread.Sleep(1000);

                // Sub-queries are flagged as syncing here and unflagged in the finally block,
                // which runs on every exit path.
                SetSyncingAllSubQuery(true);
                _query.UpdateQueryStatusText("Check sync...", false, false);

                // Local copy of the memory-optimization setting, so that the fast-export rule
                // below can switch it off for this run only.
                var enableMemoryOptimization = _query.InsertAndUpdateInfo.EnableMemoryOptimization;
                // Fast export applies only when the destination asks for it and the source is
                // MongoDB or Oracle. It replaces GetDataNotYetSync, stops the loop after one pass
                // and skips the final file export.
                var isFastExport = _query.MongoDBConnectionInfo.FastExport && (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle);
                // All trigger flags start as false, so a query without a trigger runs no trigger
                // code. isNeedStorageAllData and hasTriggerSyncFolder are fields and would
                // otherwise keep their values from the last run.
                bool hasTriggerBeforeSyncing = false, hasTriggerAfterSyncing = false,
                    hasTriggerBeforeRunEachItem = false, hasTriggerAfter = false,
                    hasTriggerAfterFolderSyncEachFile = false;
                isNeedStorageAllData = false;
                hasTriggerSyncFolder = false;
                if (_query.Query.Trigger != null)
                {
                    // One call fills every trigger flag from the configured trigger. Its return
                    // value says whether trigger data has to be gathered at all.
                    _isNeedGetTriggerData = _query.Query.Trigger.IsNeedGetTriggerData(out isNeedStorageAllData, out _hasTriggerEachItem, out hasTriggerBeforeSyncing,
                        out hasTriggerAfterSyncing, out hasTriggerBeforeRunEachItem, out _hasTriggerCatchDataErr,
                        out _hasTriggerCatchAllErr, out hasTriggerAfter, out hasTriggerAfterFolderSyncEachFile, out hasTriggerSyncFolder);
                }
                // When any trigger that reads trigger data is configured, the caller id from the
                // filter is stored under "callerID". An entry already present is kept. Mixing |
                // and || gives the same result here, because every operand is a plain bool.
                if (_isNeedGetTriggerData | hasTriggerBeforeSyncing | hasTriggerBeforeRunEachItem ||
                    hasTriggerSyncFolder || _hasTriggerCatchDataErr ||
                    _hasTriggerCatchAllErr)
                {
                    if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CallerId))
                    {
                        if (_triggerData == null)
                        {
                            _triggerData = new ExecTriggerData();
                        }
                        if (_triggerData.ResponseDatas == null)
                        {
                            _triggerData.ResponseDatas = new Dictionary<string, object?>();
                        }
                        if (!_triggerData.ResponseDatas.ContainsKey("callerID"))
                        {
                            _triggerData.ResponseDatas.Add("callerID", customFilter.CallerId);
                        }
                    }
                }
                // Connection strings are resolved only when a trigger may need them. This set
                // differs from the one above: it includes hasTriggerAfterFolderSyncEachFile but
                // leaves out hasTriggerSyncFolder.
                if (_isNeedGetTriggerData || hasTriggerBeforeSyncing || hasTriggerBeforeRunEachItem ||
                     _hasTriggerCatchDataErr || _hasTriggerCatchAllErr || hasTriggerAfterFolderSyncEachFile)
                {
                    GetSrcConnectionString();
                    GetDestConnectionString();
                }
                if (hasTriggerBeforeRunEachItem)
                {
                    // Runs before any data is read. customFilter is passed by ref, so the trigger
                    // can replace the filter used by every later fetch and trigger call in this
                    // run.
                    _query.Query.Trigger.ExecuteBefore(_query, this, _triggerData, ref customFilter);
                }
                // True when the query is set to have no order column or when no order column is
                // selected. Data integrity below requires this to be true.
                var noneOrderColumn = _query.InsertAndUpdateInfo.IsNoneOrderColumn || _query.InsertAndUpdateInfo.OrderColumnSelected == null;
                var hasGetDataIntegrity = _query.Query.DataIntegrity.Enable;
                // Data integrity stays on only if four things hold: the source has no row limit
                // above 0, no order column is used, the source is not a folder, and memory
                // optimization is off. For example, Enable set to true with LimitedData of 500
                // ends up false.
                if (hasGetDataIntegrity && _query.SQLConnectionInfo.LimitedData != null && _query.SQLConnectionInfo.LimitedData > 0)
                {
                    hasGetDataIntegrity = false;
                }
                if (hasGetDataIntegrity && !noneOrderColumn)
                {
                    hasGetDataIntegrity = false;
                }
                if (hasGetDataIntegrity && _query.SQLConnectionInfo.IsFolderSync)
                {
                    hasGetDataIntegrity = false;
                }
                // Fast export rules out memory optimization, and memory optimization rules out
                // keeping all data for triggers and data integrity. The fast-export check has to
                // come first so that the next block sees the final value.
                if (isFastExport)
                {
                    enableMemoryOptimization = false;
                }
                if (enableMemoryOptimization)
                {
                    isNeedStorageAllData = false;
                    hasGetDataIntegrity = false;
                }

                // Filled only when data integrity is on. The first holds the SQL names of the key
                // columns. The second holds, for each processed row, a map from those names to the
                // row's key values. The value list goes to RunDataIntegrity and is still null when
                // nothing was collected.
                List<Dictionary<string, object?>>? dataIntegritAllSqlDataValue = null;
                List<string>? dataIntegritySqlColumnName = null;
                // Total item count passed to the final after-trigger. The list path adds each
                // pass's count, while the afterSync callback assigns its own total.
                uint totalItems = 0;

                // Rows are processed in the calling thread when one sync thread is configured or
                // the destination is a CSV or Excel file. Otherwise they are split across parallel
                // tasks.
                bool hasSyncThread = _query.InsertAndUpdateInfo.SyncThread == 1 || _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
                // Batched saving is used only for MongoDB destinations with NumDataSave greater
                // than 1.
                var isSaveMultiple = _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB && _query.InsertAndUpdateInfo.NumDataSave > 1;
                // Each pass handles one fetch of unsynced data. The loop repeats only for folder
                // sync, once per file, until a break below fires or the run stops.
                do
                {
                    _query.UpdateWhenQueryRunning();
                    // Rows from the previous pass are released and dropped before the next fetch,
                    // so only one pass's rows are held at a time.
                    if (rows != null)
                    {
                        for (int cl = 0; cl < rows.Count; cl++)
                        {
                            if (rows[cl] != null)
                            {
                                ReleaseRowInfo(rows[cl], false);
                            }
                            rows[cl] = null;
                        }
                        rows.Clear();
                        rows = null;
                    }
                    // In memory-optimized mode the per-row work is packaged as four callbacks
                    // passed to GetDataNotYetSync. Their bodies repeat the single-thread path
                    // below, so a change to counting, saving, logging or trigger calls usually
                    // belongs in both places.
                    var mocb = enableMemoryOptimization ? new MemoryOptimizationCallback() : null;
                    if (mocb != null)
                    {
                        // Takes a flag saying whether to start syncing and a flag saying whether
                        // any item exists. It returns false when the before-syncing trigger
                        // throws, and the current _isRunning otherwise.
                        mocb.beforeSync = (bool isSRun, bool hasItem) =>
                        {
                            mocb.HasCallBeforeSync = true;
                            if (_isRunning & hasTriggerBeforeSyncing)
                            {
                                if (_triggerData == null)
                                {
                                    _triggerData = new ExecTriggerData();
                                }
                                if (_triggerData.ResponseDatas == null)
                                {
                                    _triggerData.ResponseDatas = new Dictionary<string, object?>();
                                }
                                // "hasItems" is added only once, and _triggerData lives until the
                                // finally block. Later folder passes therefore keep the value from
                                // the first pass.
                                if (!_triggerData.ResponseDatas.ContainsKey("hasItems"))
                                {
                                    _triggerData.ResponseDatas.Add("hasItems", hasItem);
                                }
                                try
                                {
                                    // The trigger receives a new empty list here instead of rows.
                                    _query.Query.Trigger.ExecuteBeforeSyncing(_query, this, _triggerData, new List<RowInfo>(), customFilter);
                                }
                                catch (Exception err)
                                {
                                    _query.AddLog(LogItem.Error(err));
                                    return false;
                                }
                            }
                            // Setup and counter resets happen only when the callback is asked to
                            // start and the run has not stopped.
                            if (_isRunning && isSRun)
                            {
                                _query.UpdateWhenQueryRunning();
                                // The destination is opened only for non-Data queries that have
                                // key columns. _destDataServer is created once and then reused by
                                // every later pass.
                                if (_query.Query.QueryType != QueryTypeEnum.Data && _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count > 0)
                                {
                                    if (_destDataServer == null)
                                    {
                                        _destDataServer = new DestDataServer(_query);
                                    }
                                    _destDataServer.TestConnection();
                                    _mongoDbCollection = _destDataServer._mongoDbCollection;
                                    UpdateExtParam(customFilter);
                                    _query.UpdateQueryStatusText("Start syncing...", false, false);
                                    if (_query.SQLConnectionInfo.IsFolderSync && _syncingFilePath != null && _syncingFiles != null)
                                    {
                                        // Progress uses the 1-based position of the current file
                                        // in _syncingFiles, so the third of five files logs "3 /
                                        // 5".
                                        _query.AddLog(LogItem.Info("Start syncing file {0} / {1}", Array.IndexOf(_syncingFiles, _syncingFilePath) + 1, _syncingFiles.Length));
                                    }
                                    else
                                    {
                                        _query.AddLog(LogItem.Info("Start syncing..."));
                                    }
                                }
                                // syncCount starts at 1 and goes up after each row, so after n
                                // rows it reads n + 1. All counters reset for each pass, which
                                // means the summary covers one pass or one file.
                                syncCount = 1;
                                StartThreadUpdateSyncCount();
                                insertSuccessCount = 0;
                                updateSuccessCount = 0;
                                insertErrorCount = 0;
                                updateErrorCount = 0;
                                uknowErrorCount = 0;
                            }
                            return _isRunning;
                        };
                        mocb.syncItem = (RowInfo row) =>
                        {
                            try
                            {
                                // A mapping failure counts as an unknown error and marks the sync
                                // as failed. The catch-all trigger is called only for a row that
                                // was not already flagged as an error.
                                ExecuteRowBefore(row);
                            }
                            catch (Exception err)
                            {
                                if (!row.IsError && _hasTriggerCatchAllErr)
                                {
                                    HandleTriggerCatchErr(err, "MAPPING", row);
                                }
                                row.IsError = true;
                                row.ErrorMsg = err.Message;
                                _query.AddLog(LogItem.Error(err));
                                syncCount++;
                                uknowErrorCount++;
                                _syncDataFailed = true;
                                SetErrorKeyToTriggerData("ErrorSyncing");
                                Thread.Sleep(1);
                                return;
                            }
                            // Rows with no field to insert and no field to update are counted as
                            // processed but never sent to the destination.
                            if (!row.HasInsertField && !row.HasUpdateField)
                            {
                                syncCount++;
                                return;
                            }
                            // In batched mode, SaveToMongoMultiple queues the row and the queued
                            // rows are written in afterSync. Otherwise, SaveToDestDataServer saves
                            // the row now and its status decides which counter goes up.
                            if (isSaveMultiple)
                            {
                                SaveToMongoMultiple(row, _destDataServer);
                                syncCount++;
                            }
                            else
                            {
                                var saveStatus = SaveToDestDataServer(row, _destDataServer);
                                // An Insert status adds to insertSuccessCount only when the row
                                // has insert fields. Any status other than the four listed counts
                                // as an unknown error.
                                if (saveStatus == SaveStatusEnum.Insert)
                                {
                                    if (row.HasInsertField)
                                    {
                                        insertSuccessCount++;
                                    }
                                }
                                else if (saveStatus == SaveStatusEnum.Update)
                                {
                                    updateSuccessCount++;
                                }
                                else if (saveStatus == SaveStatusEnum.InsertError)
                                {
                                    insertErrorCount++;
                                }
                                else if (saveStatus == SaveStatusEnum.UpdateError)
                                {
                                    updateErrorCount++;
                                }
                                else
                                {
                                    uknowErrorCount++;
                                }

                                syncCount++;
                                if (saveStatus == SaveStatusEnum.Insert || saveStatus == SaveStatusEnum.Update)
                                {
                                    // Query details are saved asynchronously each time a
                                    // successful save brings syncCount to a multiple of 100,
                                    // unless there is no order column. For example, after the 99th
                                    // row syncCount is 100 and a save is queued, so progress is
                                    // saved regularly during long passes.
                                    if (syncCount % 100 == 0 && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                                    {
                                        AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                    }
                                }
                            }
                            if (row.IsError)
                            {
                                _syncDataFailed = true;
                                SetErrorKeyToTriggerData("ErrorSyncing");
                            }
                        };
                        // Receives the pass's total count. It flushes pending batches, logs
                        // totals, records the finished file and calls the after-syncing trigger,
                        // which matches the end of the list path below.
                        mocb.afterSync = (int totalR) =>
                        {
                            // _saveBatchs and _saveRows hold rows queued in batched mode. They
                            // must be written here, because the finally block only clears them
                            // without saving.
                            if (_saveBatchs != null && _saveBatchs.Count > 0)
                            {
                                SaveToMultiDataToMongoSync(_destDataServer);
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            }
                            if (_saveRows != null && _saveRows.Count > 0)
                            {
                                _destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
                                // The whole queued count is added to insertSuccessCount once
                                // SaveMultiple returns.
                                insertSuccessCount += _saveRows.Count;
                                _query.AddLog(LogItem.Success("Save success " + _saveRows.Count + " items"));
                                // For Main queries, the last order value kept from the batch is
                                // committed only after the batch is saved, and never in
                                // multi-thread mode.
                                if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !_destDataServer.IsMultiThread)
                                {
                                    var tmp = _query.LastOrderValue;
                                    _query.LastOrderValue = _lastOrderMultipleValue;
                                    FixLastOrderDateValue(tmp);
                                    _lastOrderMultipleValue = null;
                                    AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                }
                                _saveRows.Clear();
                            }
                            // Export-only destinations skip the "Sync done" status and the
                            // summary.
                            if (_destDataServer != null && !_destDataServer.IsExportData)
                            {
                                _query.UpdateQueryStatusText("Sync done", !_query.Query.DataIntegrity.Enable, true);
                            }

                            // The last order key is always logged but saved at once only for user
                            // runs. Other runs rely on the later saves in this method, including
                            // the synchronous one in the finally block.
                            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue != null)
                            {
                                _query.AddLog(LogItem.Info("Save last order key = {0}", _query.LastOrderValue.ToString()));
                                if (isRunByUser)
                                {
                                    AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                }
                            }
                            // In folder sync the finished file is recorded as synced and the
                            // current path is cleared, so the no-data handling after the fetch
                            // does not record it a second time.
                            if (_query.SQLConnectionInfo.IsFolderSync && _syncingFilePath != null)
                            {
                                _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                                _syncingFilePath = null;
                            }
                            if (_destDataServer != null && !_destDataServer.IsExportData)
                            {
                                _query.AddLog(LogItem.NorTimeNormal(""));
                                _query.AddLog(LogItem.Normal("Sycn done:"));
                                // API destinations report only save counts. Other destinations
                                // split the counts into insert and update.
                                if (_destDataServer.IsSaveToAPI)
                                {
                                    _query.AddLog(LogItem.NorTimeNormal("Save success: \t{0} items", insertSuccessCount));
                                    _query.AddLog(LogItem.NorTimeError("Save error: \t{0} items", insertErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Unknown error: \t{0} items", uknowErrorCount));
                                }
                                else
                                {
                                    _query.AddLog(LogItem.NorTimeNormal("Insert success: \t{0} items", insertSuccessCount));
                                    _query.AddLog(LogItem.NorTimeNormal("Update success: \t{0} items", updateSuccessCount));
                                    _query.AddLog(LogItem.NorTimeError("Insert error: \t{0} items", insertErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Update error: \t{0} items", updateErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Unknown error: \t{0} items", uknowErrorCount));
                                }
                                _query.AddLog(LogItem.NorTimeNormal(""));
                                _query.AddLog(LogItem.Info("End syncing {0} items", totalR));
                                _query.AddLog(LogItem.Separator());
                            }
                            // A pass of more than 1000 rows triggers one more detail save.
                            if (totalR > 1000)
                            {
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            }
                            // Assigned here, while the list path below adds each pass's count
                            // instead.
                            totalItems = (uint)totalR;
                            if (_isRunning & hasTriggerAfterSyncing)
                            {
                                AddTotalItemToTriggerData((uint)totalR);
                                _query.Query.Trigger.ExecuteAfterSyncing(_query, this, _triggerData, storageTriggerAllData, customFilter);
                            }
                        };
                        // Lets GetDataNotYetSync release a row through the same ReleaseRowInfo
                        // call the list path uses.
                        mocb.releaseItem = (RowInfo row) =>
                        {
                            ReleaseRowInfo(row, true);
                        };
                    }

                    // Fast export uses only the filter. GetDataNotYetSync also receives the
                    // integrity and storage flags and mocb, which is null unless memory
                    // optimization is on.
                    rows = isFastExport ? FastExport(customFilter) : GetDataNotYetSync(customFilter, hasGetDataIntegrity, isNeedStorageAllData, mocb);

                    // The before-syncing trigger runs here only when a list came back, even an
                    // empty one. For memory-optimized fetches, the beforeSync callback also calls
                    // this trigger.
                    if (_isRunning & hasTriggerBeforeSyncing)
                    {
                        if (rows != null)
                        {
                            _query.Query.Trigger.ExecuteBeforeSyncing(_query, this, _triggerData, rows, customFilter);
                        }
                    }
                    // The previous pass's trigger storage is emptied value by value and dropped. A
                    // fresh empty list is created when the trigger needs all data.
                    if (storageTriggerAllData != null)
                    {
                        for (int i = 0; i < storageTriggerAllData.Count; i++)
                        {
                            foreach (var val in storageTriggerAllData[i])
                            {
                                val.SQLValue = null;
                                val.MongoValue = null;
                            }
                            storageTriggerAllData[i] = null;
                        }
                        storageTriggerAllData.Clear();
                        storageTriggerAllData = null;
                    }
                    if (isNeedStorageAllData)
                    {
                        storageTriggerAllData = new List<SimpleColumnData[]>();
                    }
                    // The list path runs only for a non-empty list while the run is still going.
                    // An empty or null list falls through to the no-data handling after this
                    // block.
                    if (rows != null && rows.Count > 0 && _isRunning)
                    {
                        _query.UpdateWhenQueryRunning();

                        int totalRow = rows.Count;
                        // totalRowNeedSync is set to this pass's row count. totalItems adds up the
                        // counts across folder passes for the final trigger.
                        totalRowNeedSync = totalRow;
                        totalItems += (uint)totalRow;

                        // The same destination setup as in beforeSync. Only non-Data queries with
                        // key columns are saved; for other queries the rows are just counted and
                        // logged.
                        if (_query.Query.QueryType != QueryTypeEnum.Data && _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count > 0)
                        {
                            if (_destDataServer == null)
                            {
                                _destDataServer = new DestDataServer(_query);
                            }
                            _destDataServer.TestConnection();
                            _mongoDbCollection = _destDataServer._mongoDbCollection;
                            UpdateExtParam(customFilter);
                            _query.UpdateQueryStatusText($"Start syncing 1/{rows.Count} items", true, false);
                            if (_query.SQLConnectionInfo.IsFolderSync && _syncingFilePath != null && _syncingFiles != null)
                            {
                                _query.AddLog(LogItem.Info("Start syncing {0} items of file {1} / {2}", rows.Count, Array.IndexOf(_syncingFiles, _syncingFilePath) + 1, _syncingFiles.Length));
                            }
                            else
                            {
                                _query.AddLog(LogItem.Info("Start syncing {0} items", rows.Count));
                            }
                            if (hasGetDataIntegrity)
                            {
                                // Each key column is matched to the checked mapping whose target
                                // field text equals the key's text, and that mapping's SQL column
                                // name is kept. Key columns with no matching mapping are left out.
                                // For example, a key "CustomerId" mapped from SQL column "cust_id"
                                // adds "cust_id".
                                dataIntegritySqlColumnName = new List<string>();
                                foreach (var keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
                                {
                                    var f1 = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                                    if (f1 != null)
                                    {
                                        dataIntegritySqlColumnName.Add(f1.SQLColumnName);
                                    }
                                }
                                dataIntegritAllSqlDataValue = new List<Dictionary<string, object?>>();
                            }

                            syncCount = 1;
                            StartThreadUpdateSyncCount();
                            insertSuccessCount = 0;
                            updateSuccessCount = 0;
                            insertErrorCount = 0;
                            updateErrorCount = 0;
                            uknowErrorCount = 0;
                            if (hasSyncThread)
                            {                            
                                // Rows are handled in order, and the loop stops early once
                                // _isRunning is false. Each row is released and its slot set to
                                // null right after use, so memory is freed as the loop goes.
                                for (int index = 0; index < rows.Count && _isRunning; index++)
                                {
                                    var row = rows[index];
                                    try
                                    {
                                        ExecuteRowBefore(row);
                                    }
                                    catch (Exception err)
                                    {
                                        if (!row.IsError && _hasTriggerCatchAllErr)
                                        {
                                            HandleTriggerCatchErr(err, "MAPPING", row);
                                        }
                                        row.IsError = true;
                                        row.ErrorMsg = err.Message;
                                        _query.AddLog(LogItem.Error(err));
                                        syncCount++;
                                        uknowErrorCount++;
                                        // A row that fails mapping is released at once and
                                        // skipped, and none of its values are recorded for data
                                        // integrity.
                                        ReleaseRowInfo(rows[index], true);
                                        rows[index] = null;
                                        _syncDataFailed = true;
                                        SetErrorKeyToTriggerData("ErrorSyncing");
                                        Thread.Sleep(1);
                                        continue;
                                    }
                                    // For data integrity each row yields a map from key column to
                                    // value. The value is the converted destination value when the
                                    // column's converter is marked for delete use, and the raw SQL
                                    // value otherwise. ContainsKey skips a column name listed
                                    // twice.
                                    if (hasGetDataIntegrity)
                                    {
                                        var dataI = new Dictionary<string, object?>();
                                        foreach (var clN in dataIntegritySqlColumnName)
                                        {
                                            if (!dataI.ContainsKey(clN))
                                            {
                                                var clInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SQLColumnName == clN);
                                                if (clInfo != null)
                                                {
                                                    if (clInfo.ConverterFunction != null && clInfo.ConverterFunction.UseForDelete)
                                                    {
                                                        dataI.Add(clN, row.GetNewMongoFieldValueOrDefault(clInfo.SelectedFieldItemText));
                                                    }
                                                    else
                                                    {
                                                        dataI.Add(clN, row.GetSQLColumnValueOrDefault(clN));
                                                    }
                                                }
                                            }
                                        }
                                        dataIntegritAllSqlDataValue.Add(dataI);
                                    }

                                    // Rows with nothing to insert or update are still recorded for
                                    // data integrity above, then released without being saved.
                                    if (!row.HasInsertField && !row.HasUpdateField)
                                    {
                                        syncCount++;
                                        ReleaseRowInfo(rows[index], true);
                                        rows[index] = null;
                                        continue;
                                    }
                                    if (isSaveMultiple)
                                    {
                                        SaveToMongoMultiple(row, _destDataServer);
                                        syncCount++;
                                    }
                                    else
                                    {
                                        var saveStatus = SaveToDestDataServer(row, _destDataServer);
                                        if (saveStatus == SaveStatusEnum.Insert)
                                        {
                                            if (row.HasInsertField)
                                            {
                                                insertSuccessCount++;
                                            }
                                        }
                                        else if (saveStatus == SaveStatusEnum.Update)
                                        {
                                            updateSuccessCount++;
                                        }
                                        else if (saveStatus == SaveStatusEnum.InsertError)
                                        {
                                            insertErrorCount++;
                                        }
                                        else if (saveStatus == SaveStatusEnum.UpdateError)
                                        {
                                            updateErrorCount++;
                                        }
                                        else
                                        {
                                            uknowErrorCount++;
                                        }

                                        syncCount++;
                                        if (saveStatus == SaveStatusEnum.Insert || saveStatus == SaveStatusEnum.Update)
                                        {
                                            if (syncCount % 100 == 0 && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                                            {
                                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                            }
                                        }
                                    }
                                    if (row.IsError)
                                    {
                                        _syncDataFailed = true;
                                        SetErrorKeyToTriggerData("ErrorSyncing");
                                    }
                                    ReleaseRowInfo(rows[index], true);
                                    rows[index] = null;
                                }
                                // After the loop, any batched rows still queued are written, the
                                // same way as in afterSync. This also happens when the loop ended
                                // early because the run stopped.
                                if (_saveBatchs != null && _saveBatchs.Count > 0)
                                {
                                    SaveToMultiDataToMongoSync(_destDataServer);
                                    AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                }
                                if (_saveRows != null && _saveRows.Count > 0)
                                {
                                    _destDataServer._mongoDbCollection.SaveMultiple(_saveRows, _query);
                                    insertSuccessCount += _saveRows.Count;
                                    _query.AddLog(LogItem.Success("Save success " + _saveRows.Count + " items"));
                                    if (_lastOrderMultipleValue != null && _query.Query.QueryType == QueryTypeEnum.Main && !_query.InsertAndUpdateInfo.IsNoneOrderColumn && !_destDataServer.IsMultiThread)
                                    {
                                        var tmp = _query.LastOrderValue;
                                        _query.LastOrderValue = _lastOrderMultipleValue;
                                        FixLastOrderDateValue(tmp);
                                        _lastOrderMultipleValue = null;
                                        AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                    }
                                    _saveRows.Clear();
                                }
                                // Rows not reached because the run stopped are still non-null.
                                // They are released here with false, and then the list is emptied.
                                for (int cl = 0; cl < rows.Count; cl++)
                                {
                                    if (rows[cl] != null)
                                    {
                                        ReleaseRowInfo(rows[cl], false);
                                    }
                                    rows[cl] = null;
                                }
                                rows.Clear();
                            }
                            else
                            {
                                // The per-task destination array has SyncThread slots, each filled
                                // with a clone of the shared destination, or null when none was
                                // opened. It is built once per run.
                                if(_dataSAsyncs == null){
                                   _dataSAsyncs = new DestDataServer[_query.InsertAndUpdateInfo.SyncThread];
                                   for(int i = 0; i < _dataSAsyncs.Length; i++){
                                        _dataSAsyncs[i] = _destDataServer != null ? _destDataServer.Clone() : null;
                                   }
                                }
                                #region Use multi syncthread
                                var tasks = new List<Task>();
                                // There are min(totalRow, SyncThread) tasks. Each takes totalRow /
                                // count rows, and the last task also takes the remainder. For
                                // example, 10 rows and 4 threads give the ranges 0–2, 2–4, 4–6 and
                                // 6–10, while 3 rows and 4 threads give three tasks of one row
                                // each.
                                int _syncCount = totalRow < _query.InsertAndUpdateInfo.SyncThread ? totalRow : _query.InsertAndUpdateInfo.SyncThread;
                                var rowPerTask = totalRow / _syncCount;
                                for(int i = 0; i < _syncCount; i++)
                                {
                                    // These locals are declared inside the loop body, so each
                                    // task's lambda captures its own range, last-task flag and
                                    // destination rather than the shared loop counter.
                                    var isLastTask = (i == _syncCount - 1);
                                    var startIndex = i * rowPerTask;
                                    var endIndex = isLastTask ? totalRow : (startIndex + rowPerTask);
                                    var destDataServer = _dataSAsyncs[i];
                                    tasks.Add(Task.Run(() =>
                                    {                                    
                                        for (int index = startIndex; index < endIndex; index++)
                                        {
                                            // Each task checks _isRunning before every row, so a
                                            // stop ends all tasks after their current row.
                                            if (!_isRunning)
                                            {
                                                break;
                                            }
                                            RowInfo row = null;
                                            // Access to shared row slots, counters, failure flags
                                            // and the integrity list goes through
                                            // _lockMultiThread. Mapping and saving run outside the
                                            // lock, in parallel.
                                            lock (_lockMultiThread)
                                            {
                                                row = rows[index];
                                            }
                                            try
                                            {
                                                // This path uses ExecuteRowBeforeAsync rather than
                                                // ExecuteRowBefore.
                                                ExecuteRowBeforeAsync(row);
                                            }
                                            catch (Exception err)
                                            {
                                                if (!row.IsError && _hasTriggerCatchAllErr)
                                                {
                                                    HandleTriggerCatchErr(err, "MAPPING", row);
                                                }
                                                row.IsError = true;
                                                row.ErrorMsg = err.Message;
                                                _query.AddLog(LogItem.Error(err));
                                                lock (_lockMultiThread)
                                                {
                                                    uknowErrorCount++;
                                                    ReleaseRowInfo(rows[index], true);
                                                    rows[index] = null;
                                                    _syncDataFailed = true;
                                                    SetErrorKeyToTriggerData("ErrorSyncing");
                                                }
                                                continue;
                                            }
                                            if (hasGetDataIntegrity)
                                            {
                                                var dataI = new Dictionary<string, object?>();
                                                foreach (var clN in dataIntegritySqlColumnName)
                                                {
                                                    if (!dataI.ContainsKey(clN))
                                                    {
                                                        var clInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SQLColumnName == clN);
                                                        if (clInfo != null)
                                                        {
                                                            if (clInfo.ConverterFunction != null && clInfo.ConverterFunction.UseForDelete)
                                                            {
                                                                dataI.Add(clN, row.GetNewMongoFieldValueOrDefault(clInfo.SelectedFieldItemText));
                                                            }
                                                            else
                                                            {
                                                                dataI.Add(clN, row.GetSQLColumnValueOrDefault(clN));
                                                            }
                                                        }
                                                    }
                                                }
                                                lock (_lockMultiThread)
                                                {
                                                    dataIntegritAllSqlDataValue.Add(dataI);
                                                }
                                            }
                                            if (!row.HasInsertField && !row.HasUpdateField)
                                            {
                                                lock (_lockMultiThread)
                                                {
                                                    ReleaseRowInfo(rows[index], true);
                                                    rows[index] = null;
                                                }
                                                continue;
                                            }
                                            // Each task saves one row at a time through its own
                                            // cloned destination. This path does not queue
                                            // batches.
                                            var saveStatus = SaveToDestDataServer(row, destDataServer);
                                            // Only the last task records the last order value, and
                                            // only from the final row of its range, which is the
                                            // final row of the whole list, when that row reaches
                                            // the save. The value is written outside
                                            // _lockMultiThread.
                                            if (isLastTask)
                                            {
                                                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && index == endIndex - 1)
                                                {
                                                    var tmp = _query.LastOrderValue;
                                                    _query.LastOrderValue = row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                                                    FixLastOrderDateValue(tmp);
                                                }
                                            }
                                            lock (_lockMultiThread)
                                            {
                                                if (saveStatus == SaveStatusEnum.Insert)
                                                {
                                                    if (row.HasInsertField)
                                                    {
                                                        insertSuccessCount++;
                                                    }
                                                }
                                                else if (saveStatus == SaveStatusEnum.Update)
                                                {
                                                    updateSuccessCount++;
                                                }
                                                else if (saveStatus == SaveStatusEnum.InsertError)
                                                {
                                                    insertErrorCount++;
                                                }
                                                else if (saveStatus == SaveStatusEnum.UpdateError)
                                                {
                                                    updateErrorCount++;
                                                }
                                                else
                                                {
                                                    uknowErrorCount++;
                                                }
                                                syncCount++;
                                                if (row.IsError)
                                                {
                                                    _syncDataFailed = true;
                                                    SetErrorKeyToTriggerData("ErrorSyncing");
                                                }
                                                ReleaseRowInfo(rows[index], true);
                                                rows[index] = null;
                                            }
                                        }
                                    }));
                                }
                                // Blocks until every task has finished. An exception thrown inside
                                // a task surfaces here wrapped in an AggregateException.
                                Task.WhenAll(tasks).Wait();
                                #endregion
                                // The same final sweep as the single-thread path, for rows the
                                // tasks never reached.
                                for (int cl = 0; cl < rows.Count; cl++)
                                {
                                    if (rows[cl] != null)
                                    {
                                        ReleaseRowInfo(rows[cl], false);
                                    }
                                    rows[cl] = null;
                                }
                                rows.Clear();
                            }
                            // The same end-of-pass work as in afterSync: status text, last order
                            // key, folder file records, summary and the save after large passes.
                            if (_destDataServer != null && !_destDataServer.IsExportData)
                            {
                                _query.UpdateQueryStatusText("Sync done", !_query.Query.DataIntegrity.Enable, true);
                            }

                            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue != null)
                            {
                                _query.AddLog(LogItem.Info("Save last order key = {0}", _query.LastOrderValue.ToString()));
                                if (isRunByUser)
                                {
                                    AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                }
                            }
                            if (_query.SQLConnectionInfo.IsFolderSync && _syncingFilePath != null)
                            {
                                _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                                _syncingFilePath = null;
                            }
                            if (_destDataServer != null && !_destDataServer.IsExportData)
                            {
                                _query.AddLog(LogItem.NorTimeNormal(""));
                                _query.AddLog(LogItem.Normal("Sycn done:"));
                                if (_destDataServer.IsSaveToAPI)
                                {
                                    _query.AddLog(LogItem.NorTimeNormal("Save success: \t{0} items", insertSuccessCount));
                                    _query.AddLog(LogItem.NorTimeError("Save error: \t{0} items", insertErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Unknown error: \t{0} items", uknowErrorCount));
                                }
                                else
                                {
                                    _query.AddLog(LogItem.NorTimeNormal("Insert success: \t{0} items", insertSuccessCount));
                                    _query.AddLog(LogItem.NorTimeNormal("Update success: \t{0} items", updateSuccessCount));
                                    _query.AddLog(LogItem.NorTimeError("Insert error: \t{0} items", insertErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Update error: \t{0} items", updateErrorCount));
                                    _query.AddLog(LogItem.NorTimeError("Unknown error: \t{0} items", uknowErrorCount));
                                }
                                _query.AddLog(LogItem.NorTimeNormal(""));
                                _query.AddLog(LogItem.Info("End syncing {0} items", totalRow));
                                _query.AddLog(LogItem.Separator());
                            }
                            if (totalRow > 1000)
                            {
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            }
                        }
                        else
                        {
                            // Data queries and queries without key columns only report the row
                            // count, and only for user runs.
                            if (isRunByUser)
                            {
                                _query.AddLog(LogItem.Info("Found {0} items", totalRow));
                            }
                        }
                        // Called even when nothing was saved, with this pass's row count.
                        if (_isRunning & hasTriggerAfterSyncing)
                        {
                            AddTotalItemToTriggerData((uint)totalRow);
                            _query.Query.Trigger.ExecuteAfterSyncing(_query, this, _triggerData, storageTriggerAllData, customFilter);
                        }
                        // A sync-folder trigger marks every listed file as synced, skipping files
                        // already recorded. It then saves details and ends the loop after this
                        // first pass.
                        if (hasTriggerSyncFolder)
                        {
                            foreach (var file in _syncingFiles)
                            {
                                if (!_query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                                {
                                    _query.SQLConnectionInfo.AddFileSynced(file, _query.Query.Id);
                                }
                            }
                            AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                            break;
                        }
                        // In a do-while, continue jumps to the loop condition. Non-folder runs end
                        // here, and folder runs move on to fetch the next file.
                        continue;
                    }
                    // Reached when no non-empty list was processed. A folder sync with no insert
                    // or update columns ends here. The after-syncing trigger runs only if a list
                    // was returned or the callbacks were set up.
                    if (_query.SQLConnectionInfo.IsFolderSync && !IsHasInsertAndUpdateColumn())
                    {
                        if (_isRunning & hasTriggerAfterSyncing && ((rows != null || mocb != null)))
                        {
                            _query.Query.Trigger.ExecuteAfterSyncing(_query, this, _triggerData, storageTriggerAllData, customFilter);
                        }

                        break;
                    }
                    // For user runs, "No data to synchronize" is logged except in fast-export and
                    // memory-optimized runs. In folder sync the loop ends when nothing was
                    // fetched, meaning no list and no callbacks, or callbacks that report no data.
                    // Otherwise the current file is marked synced and the next pass begins.
                    if (isRunByUser && _isRunning)
                    {
                        if (!isFastExport && !enableMemoryOptimization)
                        {
                            _query.AddLog(LogItem.Info("No data to synchronize"));
                        }
                        if (_query.SQLConnectionInfo.IsFolderSync)
                        {
                            if ((mocb == null && rows == null) || (mocb != null && !mocb.hasDataSync))
                            {
                                break;
                            }
                            if (_syncingFilePath != null)
                            {
                                _query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                                _syncingFilePath = null;
                            }
                        }
                    }
                    else if (_query.SQLConnectionInfo.IsFolderSync && (hasTriggerSyncFolder || ((mocb == null && rows == null) || (mocb != null && !mocb.hasDataSync))))
                    {
                        break;
                    }
                }
                while (_query.SQLConnectionInfo.IsFolderSync && _isRunning && !isFastExport);
                // After the loop the destination writes its export file. When no destination was
                // ever opened but the target is CSV or Excel, one is created only to export, with
                // true as the argument. Stopped runs and fast export skip both.
                if (_isRunning && !isFastExport && _destDataServer != null)
                {
                    _destDataServer.ExportToFile(false);
                }
                if (_isRunning && !isFastExport && _destDataServer == null && (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.Excel))
                {
                    _destDataServer = new DestDataServer(_query);
                    _destDataServer.ExportToFile(true);
                }
                // Fast export logs a success line only when it has set a file path.
                if (isFastExport && _fastExportFilePath != null)
                {
                    _query.AddLog(LogItem.Success("Export successful file: " + _fastExportFilePath));
                }
                // Always called, even after a stop. It receives the collected key values, which
                // are null when integrity was off or no rows arrived, and may replace
                // _destDataServer through ref.
                RunDataIntegrity(ref _destDataServer, dataIntegritAllSqlDataValue, customFilter);

               
                // Trigger data takes the destination's export path first and falls back to the
                // fast-export path.
                if (_destDataServer != null && !string.IsNullOrEmpty(_destDataServer.ExportFilePath) && _triggerData != null)
                {
                    _triggerData.ExportFilePath = _destDataServer.ExportFilePath;
                }
                else if (_triggerData != null && _fastExportFilePath != null)
                {
                    _triggerData.ExportFilePath = _fastExportFilePath;
                }
                // The final trigger, which receives the item count summed over all passes.
                if (_isRunning & hasTriggerAfter && _query.Query.Trigger != null)
                {
                    AddTotalItemToTriggerData((uint)totalItems);
                    _query.Query.Trigger.ExecuteAfter(_query, this, _triggerData, storageTriggerAllData, customFilter);
                }
            }
            catch (Exception err)
            {
                // The error is logged and rethrown, and the finally block still runs before it
                // reaches the caller.
                _query.AddLog(LogItem.Error(err));
                throw err;
            }
            finally
            {
                // Run itself leaves _isRunning true on normal completion and on errors, so a false
                // value here means the run was stopped while it was working.
                if (!_isRunning)
                {
                    _query.AddLog(LogItem.Info("Query has stopped"));
                }

                // Both flags are cleared under the same lock that raised them, which lets the next
                // Run start.
                lock (_lockCS)
                {
                    _isRunning = false;
                    _isSyncing = false;
                }
                // Batch rows still queued at this point are dropped without being saved.
                if (_saveRows != null)
                {
                    _saveRows.Clear();
                    _saveRows = null;
                }
                if (_saveBatchs != null)
                {
                    _saveBatchs.Clear();
                    _saveBatchs = null;
                }
                _mongoDbCollection = null;
                // The destination is closed and every per-run reference is dropped, including the
                // per-task clones and the trigger data.
                if (_destDataServer != null)
                {
                    _destDataServer.Close();
                }
                _destDataServer = null;
                _dataSAsyncs = null;
                _triggerData = null;
                _isNeedGetTriggerData = false;
                // Sub-query data is reset, and RunQueryAfter and RunGroupQueryAfter are called on
                // every exit path, whether the run succeeded, stopped or failed.
                ResetAllSubQueryData();
                SetSyncingAllSubQuery(false);
                RunQueryAfter();
                RunGroupQueryAfter();
                StopThreadUpdateSyncCount();
                _query.UpdateQueryStatusText("Done!", true, true);
                // The duration uses the TimeSpan Hours, Minutes and Seconds parts, so a run of 1 h
                // 5 min 3.7 s logs 1, 5 and 3.
                var runTime = DateTime.Now - timeRun;
                _query.AddLog(LogItem.Normal($"Sync time: {runTime.Hours} hour(s), {runTime.Minutes} minute(s), {runTime.Seconds} second(s)"));
                // This save is synchronous, unlike the asynchronous saves during the run, so the
                // final state is written before Run returns.
                AppSetting.Instance.SaveDetailQuery(_query.Query.Id);
                // Releases trigger storage and rows the same way as the per-pass cleanup, covering
                // data left by an exception or by the last pass.
                if (storageTriggerAllData != null)
                {
                    for (int i = 0; i < storageTriggerAllData.Count; i++)
                    {
                        foreach (var val in storageTriggerAllData[i])
                        {
                            val.SQLValue = null;
                            val.MongoValue = null;
                        }
                        storageTriggerAllData[i] = null;
                    }
                    storageTriggerAllData.Clear();
                    storageTriggerAllData = null;
                }
                if (rows != null)
                {
                    for (int cl = 0; cl < rows.Count; cl++)
                    {
                        if (rows[cl] != null)
                        {
                            ReleaseRowInfo(rows[cl], false);
                        }
                        rows[cl] = null;
                    }
                    rows.Clear();
                }
                rows = null;
                // Column data is released only if a manager was created.
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }
                // The same CSV and Excel folder clearing as at the start of the run.
                if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
                {
                    if (_query.SQLConnectionInfo.IsFolderSync)
                    {
                        if (_query.SQLConnectionInfo.IsNotSaveFileSyncedToMemory(_query.Query.Id))
                        {
                            _query.AddLog(LogItem.Normal("Clear runtime synced files"));
                            _query.SQLConnectionInfo.ClearRunTimeFileSynced(_query.Query.Id);
                        }
                    }
                }
                _query.AddLog(LogItem.SeparatorColor());

                // Forces a full collection and waits for finalizers after the run's data has been
                // released; CollectMemory runs last.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                CollectMemory();
            }
        }
    }
}
