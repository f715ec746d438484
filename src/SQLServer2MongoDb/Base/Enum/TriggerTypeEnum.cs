namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Kind of a query trigger; the int value is the trigger type combo box index
    /// (TriggerTypeSelectedIndex).
    /// </summary>
    public enum TriggerTypeEnum
    {
        API,
        CSharpScript,
        File,
        SendMail
    }
}
