namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Kind of a column converter (ConvertInfo.Type); SubQuery fills the column from a sub query.
    /// </summary>
    public enum ConvertFieldValueTypeEnum
    {
        None,
        SubQuery
    }
}
