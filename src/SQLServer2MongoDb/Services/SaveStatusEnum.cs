namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Outcome of saving one row to the destination server.
    /// </summary>
    public enum SaveStatusEnum
    {
        DoNone,
        Insert,
        Update,
        Error,
        InsertError,
        UpdateError
    }
}
