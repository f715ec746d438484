/*
 * Bundles delegates and two flags with no logic of its own: a before-sync check taking two
 * booleans and returning one, an after-sync callback taking an integer, and per-row sync and
 * release callbacks.
 */
using SQLServer2MongoDb.Database;
using System;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;

namespace SQLServer2MongoDb.Services
{
    public class MemoryOptimizationCallback
    {
        public Func<bool, bool, bool> beforeSync;
        public Action<int> afterSync;
        public Action<RowInfo> syncItem;
        public Action<RowInfo> releaseItem;
        public bool hasDataSync;
        public bool HasCallBeforeSync;
    }
}
