namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Shows a status message to the user (MainWindow's update message); it may be called from
    /// any thread.
    /// </summary>
    public interface IMessager
    {
        void ShowMessage(string msg, bool isError = false);
    }
}
