using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// What a connection test found: the tables (or sheets) in a tree and the server's time zone,
    /// or the error.
    /// </summary>
    public class TestConnectDbResult
    {
        public List<SQLTableAndViewModel> TableAndViewList { get; set; }

        public TimeZoneInfo SQLServerTimeZone { get; set; }

        public string ErrorMsg { get; set; }
    }
}
