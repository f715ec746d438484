using System.Collections.Generic;

namespace ObdeNix.Report.Services
{
    /// <summary>
    /// Dùng để caching params & vars trong query
    /// </summary>
    public class QueryVarCls
    {
        /// <summary>
        /// Keyed by param or var name; values are boxed, so callers cast back on read.
        /// </summary>
        public Dictionary<string, object> QueryVars = new Dictionary<string, object>();
        public QueryVarCls()
        {
        }

    }
}
