namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Kind of server or file a connection reaches; the value is the int ServerType of the
    /// connection models.
    /// </summary>
    public enum ServerTypeEnum
    {
        SQLServer = 0,
        Oracle = 1,
        Excel = 2,
        CSV = 3,
        API = 4,
        MongoDB = 5,
        MySQL = 6
    }
}
