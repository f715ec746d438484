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
    /// Scheduling entry point; the run, stop, reset and update members return at once with no
    /// effect.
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
        /// only if it is an Auto query with an enabled schedule.
        /// </summary>
        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            new Thread(() =>
            {
                Thread.Sleep(1000);
                var query = Global.LayoutViewModel.FindQueryById(e.Query.Id);
                if (query != null && query.Query.QueryType == EnuQueryType.Auto && query.Query.Schedule.Enable)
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
        }

        private void AutoRun(QueryViewModel query, bool update, bool runOnStart = false)
        {

        }
        private void StopAutoRun(QueryViewModel query)
        {

        }

        public void Run(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
        }

        public Task RunAsync(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
            return Task.CompletedTask;
        }

        public void RunSubQuery(QueryViewModel query, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> selectColumnNames)
        {

        }

        public void Reset(QueryViewModel query)
        {
        }

        public void Update(QueryViewModel query, bool isChangeSchedule)
        {
        }

        public Task StopAsync(QueryViewModel query)
        {
            return Task.CompletedTask;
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
