namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Colour mark of a query log line; Empty marks a line that is never shown.
    /// </summary>
    public enum LogColorEnum
    {
        Normal,
        Info,
        Success,
        Warning,
        Error,
        Empty
    }
}
