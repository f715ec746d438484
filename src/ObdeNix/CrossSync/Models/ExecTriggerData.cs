using System.Collections.Generic;

namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// Values a query run hands to its triggers: the API token and URL, the exported file, and
    /// named values (callerID, totalItems, files …) that replace [name] in the trigger texts.
    /// </summary>
    public class ExecTriggerData
    {
        public string Token { get; set; }

        public string Url { get; set; }

        public string ExportFilePath { get; set; }

        public Dictionary<string, object> ResponseDatas { get; set; }
    }
}
