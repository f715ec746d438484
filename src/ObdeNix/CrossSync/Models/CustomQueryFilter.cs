using System.Collections.Generic;

namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// What a trigger script hands back to change the next run of a query: another query text,
    /// API body, URL or file, the caller id, the query to run, the wait before it, or the files
    /// of a folder sync. The scripts return it as JSON (ResumeQuery, RunQuery, ChangeQuery,
    /// GroupFiles), so the names here are those of the script classes.
    /// </summary>
    public class CustomQueryFilter
    {
        public string CustomQuery { get; set; }

        public string CustomBody { get; set; }

        public string ApiUrl { get; set; }

        public string File { get; set; }

        public string CallerId { get; set; }

        public string QueryName { get; set; }

        public int SleepTime { get; set; }

        public List<string> Files { get; set; }

        public bool AddFileNameField { get; set; }
    }
}
