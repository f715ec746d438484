namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Status texts shown on a query's tab.
    /// </summary>
    public static class QueryStatus
    {
        public const string Ready = "Ready";
    }
}
