namespace SQLServer2MongoDb.Base.Enum
{
    /// <summary>
    /// Event of the sync job at which a trigger runs; its name is shown in trigger error logs.
    /// </summary>
    public enum TriggerEventEnum
    {
        SAVE_TO_DEST_SVR
    }
}
