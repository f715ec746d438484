namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Which save of a row a column converter runs on.
    /// </summary>
    public enum ConverterCheckChangeType
    {
        None,
        Insert,
        Update
    }
}
