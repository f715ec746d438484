/*
 * Runs scheduled synchronization for one query. The constructor stores the QueryViewModel and
 * collects the fields named in its log templates. AutoRun starts a background thread that runs
 * Proc, which loops: it checks the query's schedule, calls Run when the current slot matches, and
 * then advances the next process time. Between checks, Sleep polls the stop flag, the app-closing
 * flag and the due time, and its false result ends the loop. _isStartRunThread is the switch
 * shared between the caller and the loop thread, and StopAutoRun clears it under _lockCS.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using ObdeNix.Common;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public Dictionary<string, object> QueryVars = new Dictionary<string, object>();
        private QueryViewModel _query = null;
        public QueryViewModel QueryV
        {
            get
            {
                return _query;
            }
        }
        private bool _isRunning = false;
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
        }

        private bool _isSyncing = false;

        /// <summary>
        /// Guards writes to _isStartRunThread, which AutoRun, StopAutoRun and the end of Proc
        /// change from different threads.
        /// </summary>
        private object _lockCS = new object();
        private object _lockMultiThread = new object();
        private RowInfo _parentSQLData = null;
        private int syncCount = 1;
        private Thread _runThread = null;
        private bool _isStartRunThread = false;
        private RowInfo _lastRunSubQueryData = null;
        private object _lastRunSubQueryDyData = null;

        private SortedSet<string> selectColumnNames = new SortedSet<string>();

        private string _syncingFilePath = string.Empty;
        private string[] _syncingFiles = null;
        private HashSet<string> _syncedFiles = new HashSet<string>();
        private string _currentSyncingFilePath = string.Empty;

        private DestDataServer _destDataServer;
        public MongoDbCollection _mongoDbCollection = null;

        private ExecTriggerData _triggerData = null;
        private bool _isNeedGetTriggerData = false;

        private bool _hasTriggerEachItem = false;
        private bool _hasTriggerCatchDataErr = false;
        private bool _hasTriggerCatchAllErr = false;

        private bool _getSyncDataFailed = false;
        private bool _syncDataFailed = false;

        private bool isNeedStorageAllData = false;
        private List<SimpleColumnData[]> storageTriggerAllData = new List<SimpleColumnData[]>();

        private bool hasTriggerSyncFolder = false;

        private List<string> _logInsertedFields = new List<string>();
        private List<string> _logUpdatedFields = new List<string>();

        private Guid _oneToManySubQueryId = Guid.Empty;

        private int totalRowNeedSync = 0;
        private int insertSuccessCount = 0;
        private int updateSuccessCount = 0;
        private int insertErrorCount = 0;
        private int updateErrorCount = 0;
        private int uknowErrorCount = 0;

        private List<UpdateOneModel<BsonDocument>> _saveRows = new List<UpdateOneModel<BsonDocument>>();
        private List<BsonDocument> _saveBatchs = new List<BsonDocument>();

        private ExtParam _extParam = null;

        private Thread _updateSyncCountThread = null;
        private object _lastOrderMultipleValue = null;
        private bool _isStartThreadUpdateSyncCount = false;

        /// <summary>
        /// Init reads _query.MappingInfo and _query.InsertAndUpdateInfo, so the query is stored
        /// before Init is called.
        /// </summary>
        public QueryServiceInfomation(QueryViewModel query)
        {
            _query = query;
            Init();
        }

        /// <summary>
        /// Finds the checked mapping columns whose field text appears as a "{name}" placeholder in
        /// the inserted and updated log templates. For example, with InsertedLog "Added {Code}" and
        /// a checked column "Code", "Code" goes into _logInsertedFields. Each list is cleared
        /// first, so calling Init again rebuilds the lists without duplicates.
        /// </summary>
        public void Init()
        {
            _logInsertedFields.Clear();
            foreach (var item in _query.MappingInfo.MappingColumnInfos)
            {
                if (item.IsChecked && _query.InsertAndUpdateInfo.InsertedLog.Contains("{" + item.SelectedFieldItemText + "}"))
                {
                    _logInsertedFields.Add(item.SelectedFieldItemText);
                }
            }


            _logUpdatedFields.Clear();
            foreach (var item in _query.MappingInfo.MappingColumnInfos)
            {
                if (item.IsChecked && _query.InsertAndUpdateInfo.UpdatedLog.Contains("{" + item.SelectedFieldItemText + "}"))
                {
                    _logUpdatedFields.Add(item.SelectedFieldItemText);
                }
            }
        }

        /// <summary>
        /// Only clears the flag; the loop thread stops when Sleep next sees it after a 500 ms wait.
        /// While _isRunning is true, Sleep keeps waiting and does not check the flag.
        /// </summary>
        public void StopAutoRun()
        {
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
        }

        /// <summary>
        /// Starts the schedule loop only for Main queries with an enabled schedule. If a loop is
        /// already running, a call with update false returns and leaves it alone, while update true
        /// replaces it.
        /// </summary>
        public void AutoRun(bool update, bool runOnStart = false)
        {
            if (_query.Query.QueryType != Base.Enum.QueryTypeEnum.Main)
            {
                return;
            }
            else if (!_query.Query.Schedule.Enable)
            {
                return;
            }
            else if (!update)
            {
                if (_isStartRunThread)
                {
                    return;
                }
            }

            // On update, a still-live earlier thread is aborted before the flag is set and a new
            // thread starts.
            if (_isStartRunThread)
            {
                if (_runThread != null)
                {
                    if (_runThread.IsAlive) _runThread.Abort();
                }
            }

            lock (_lockCS)
            {
                _isStartRunThread = true;
            }

            _runThread = new Thread(() =>
            {
                Proc(runOnStart);
            });
            // As a background thread, it does not keep the process alive when the app exits.
            _runThread.IsBackground = true;
            _runThread.Start();
        }

        /// <summary>
        /// runOnStart is copied to a local so the skip-on-start check applies only to the first
        /// matching slot.
        /// </summary>
        private void Proc(bool runOnStart)
        {
            bool _runOnStart = runOnStart;
            _query.UpdateQueryStatusText(QueryStatus.Ready);
            while (true)
            {
                // The due time is read before IsMatch and the later recalculation, so the outer
                // catch can restore it if anything fails.
                DateTime? mayBeNextTime = _query.Query.Schedule.GetNextProcessTime(_query.Query.Id);
                if (_query.Query.Schedule.IsMatch(_query.Query.Id))
                {
                    try
                    {
                        _query.Query.Schedule.CalcToDayNextProcessTime(_query.Query.Id);

                        // When the app started after the slot that is now matching, this first run
                        // is skipped. The next time is advanced and saved, and continue returns
                        // straight to the top of the loop without calling Sleep. If mayBeNextTime
                        // is null, the comparison is false and the run goes ahead.
                        if (_query.Query.Schedule.SkipNextSyncTime && _runOnStart)
                        {
                            if (Global.LayoutViewModel.StartAppTime > mayBeNextTime)
                            {
                                _runOnStart = false;
                                _query.UpdateNextProcessTime();
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                continue;
                            }
                        }

                        // If the schedule was changed less than 5 seconds ago, this match is
                        // treated as caused by the edit. It is skipped once, and the next time is
                        // recalculated and saved.
                        if (_query.IsNeedCheckLastChangeScheduleTime)
                        {
                            if ((DateTime.Now - _query.LastChangeScheduleTime.Value).TotalSeconds < 5)
                            {
                                _query.IsNeedCheckLastChangeScheduleTime = false;
                                _query.UpdateNextProcessTime();
                                AppSetting.Instance.SaveDetailQueryAsync(_query.Query.Id);
                                continue;
                            }
                        }

                        if (_runOnStart)
                        {
                            _runOnStart = false;
                        }

                        if (_query.IsNeedCheckLastChangeScheduleTime)
                        {
                            _query.IsNeedCheckLastChangeScheduleTime = false;
                        }


                        _query.SetIsSyncing(true);
                        _query.UpdateQueryStatusText("Check sync data...", false, false);
                        // The next process time is advanced whether Run succeeds or throws, so a
                        // failing sync does not fire again in the same slot.
                        try
                        {
                            Run(false, false, null);
                            _query.UpdateNextProcessTime();
                        }
                        catch
                        {
                            _query.UpdateNextProcessTime();
                        }
                        finally
                        {
                            _query.SetIsSyncing(false);
                        }
                    }
                    catch
                    {
                        _query.Query.Schedule.SetNextProcessTime(mayBeNextTime, _query.Query.Id);
                    }
                }
                else
                {
                    _query.UpdateNextProcessTime();
                }

                // The loop ends only when Sleep returns false, that is, on app close or after the
                // stop flag is cleared.
                if (!Sleep())
                {
                    break;
                }
            }
            // The flag is cleared on exit so that a later AutoRun with update false can start a
            // new loop.
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
            _query.UpdateQueryStatusText(string.Empty, false, false);
        }

        /// <summary>
        /// Returns true when the next run is due and the loop should continue. It returns false
        /// when the app is closing or the loop has been stopped. Each pass waits 500 ms, and
        /// because isFirstSleep toggles, the due time is checked on every other pass, about once
        /// per second.
        /// </summary>
        private bool Sleep()
        {
            bool isFirstSleep = true;
            int count = 1;
            while (true)
            {
                // While a run is in progress, this waits in 1 second steps without checking app
                // close or the stop flag.
                if (_isRunning)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                else if (Global.IsAppClosing)
                {
                    return false;
                }

                if (isFirstSleep)
                {
                    if (DateTime.Now >= _query.Query.Schedule.GetNextProcessTime(_query.Query.Id))
                    {
                        return _isStartRunThread;
                    }
                    isFirstSleep = false;
                }
                else
                {
                    isFirstSleep = true;
                }
                Thread.Sleep(500);
                if (!_isStartRunThread)
                {
                    return false;
                }
                // The counter drives the status animation: it passes 1, 2 and 3, then resets to 0
                // when it reaches 4, so after the first pass it cycles through 0, 1, 2 and 3.
                _query.UpdateQueryStatusText(count++);
                if (count == 4) count = 0;
            }
        }


        private ColumnDataManager _columnDataManager = null;

        private Guid _runSessionId = Guid.Empty;
        private Dictionary<string, Guid> _columnSessionIdDict = new Dictionary<string, Guid>();
        private Dictionary<string, List<RowInfo>> _columnSQLDataDict = new Dictionary<string, List<RowInfo>>();

        private string _fastExportFilePath = string.Empty;
    }
}
