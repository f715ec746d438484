namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Type of a saved query (QueryModel.QueryType): a Main query runs on its own or on schedule, a
    /// Sub query fills a column of another query's rows, a Data query only serves report data.
    /// </summary>
    public enum QueryTypeEnum
    {
        Main,
        Sub,
        Data
    }
}
