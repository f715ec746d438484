namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Column delimiter of a CSV source, stored as the int SQLConnectionInfo.Delimiter
    /// (CSVHelper.GetDelimiter: 0 comma, 1 tab, 2 semicolon, 3 pipe; 4 fixed-width columns).
    /// </summary>
    public enum CSVRowDelimiterEnum
    {
        Comma = 0,
        FixedLengthCharacter = 4
    }
}
