namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Kind of a query log line; QueryViewModel's WriteLogIdx filter picks lines by it.
    /// </summary>
    public enum LogTypeEnum
    {
        Info,
        Success,
        Error
    }
}
