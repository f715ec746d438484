using ObdeNix.CrossSync.Models;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Scheduling entry point: each member drives the query's QueryServiceInfomation, kept one
    /// per query id.
    /// </summary>
    public class QueryService
    {
        private static QueryService _instance;
        object _lockCS = new object();
        Dictionary<Guid, QueryServiceInfomation> _queryDict = new Dictionary<Guid, QueryServiceInfomation>();
        public List<string> WaitGroupQuerysFinished = new List<string>();
        public object LockWaitGroupQuerysFinished = new object();
        public QueryService()
        {
        }

        /// <summary>
        /// Waits one second on a background thread before looking up the query, then auto-runs it
        /// only if it is a Main query with an enabled schedule.
        /// </summary>
        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            new Thread(() =>
            {
                Thread.Sleep(1000);
                var query = Global.LayoutViewModel.FindQueryById(e.Query.Id);
                if (query != null && query.Query.QueryType == Base.Enum.QueryTypeEnum.Main && query.Query.Schedule.Enable)
                {
                    AutoRun(query, false);
                }
            }).Start();
        }
        private void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
            StopAutoRun(e);
        }

        public void Start(List<QueryViewModel> queries)
        {
            foreach (var query in queries)
            {
                AutoRun(query, false, true);
            }

            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
        }

        /// <summary>
        /// Returns the query's service, creating it on first use; with isCreate false, null when
        /// none exists yet.
        /// </summary>
        private QueryServiceInfomation GetQueryService(QueryViewModel query, bool isCreate = true)
        {
            lock (_lockCS)
            {
                QueryServiceInfomation queryService;
                if (!_queryDict.TryGetValue(query.Query.Id, out queryService) && isCreate)
                {
                    queryService = new QueryServiceInfomation(query);
                    _queryDict[query.Query.Id] = queryService;
                }
                return queryService;
            }
        }

        private void AutoRun(QueryViewModel query, bool update, bool runOnStart = false)
        {
            GetQueryService(query).AutoRun(update, runOnStart);
        }
        private void StopAutoRun(QueryViewModel query)
        {
            GetQueryService(query, false)?.StopAutoRun();
        }

        public void Run(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
            GetQueryService(query).Run(isRunByUser, isRunByApi, customFilter);
        }

        public Task RunAsync(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    Run(query, isRunByUser, isRunByApi, customFilter);
                }
                catch
                {
                    // Run has written the error to the query's log; the awaiting view model only
                    // needs to know that the run ended.
                }
            });
        }

        public void RunSubQuery(QueryViewModel query, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> selectColumnNames)
        {
            GetQueryService(query).RunSubQuery(parentQuery, columnInfo, sessionId, selectColumnNames);
        }

        public void Reset(QueryViewModel query)
        {
            GetQueryService(query, false)?.Reset();
        }

        /// <summary>
        /// Called after an edit was copied into the tab: the log fields are rebuilt, and the
        /// schedule thread is restarted when the schedule changed, or stopped when the query no
        /// longer runs on a schedule.
        /// </summary>
        public void Update(QueryViewModel query, bool isChangeSchedule)
        {
            var queryService = GetQueryService(query);
            queryService.Init();
            if (query.Query.QueryType == Base.Enum.QueryTypeEnum.Main && query.Query.Schedule.Enable)
            {
                queryService.AutoRun(isChangeSchedule);
            }
            else
            {
                queryService.StopAutoRun();
            }
        }

        public Task StopAsync(QueryViewModel query)
        {
            var queryService = GetQueryService(query, false);
            return queryService == null ? Task.CompletedTask : queryService.Stop();
        }

        /// <summary>
        /// True if any open tab reports IsSyncing; the tabs are read without a lock.
        /// </summary>
        public bool IsHasQueryRunning()
        {
            foreach (var query in Global.LayoutViewModel.QueryTabs)
            {
                if (query.IsSyncing)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazy singleton without a lock, like the settings singletons.
        /// </summary>
        public static QueryService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QueryService();
                }

                return _instance;
            }
        }
    }
}
