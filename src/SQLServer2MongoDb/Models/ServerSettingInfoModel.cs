namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A named SQL Server connection of the general settings.
    /// </summary>
    public class SQLServerSettingInfoModel
    {
        public string SqlServerConnectionName { get; set; }

        public string SQLServerName { get; set; }

        public string SQLDatabaseName { get; set; }

        public bool SQLAuthentication { get; set; }

        public bool EnableAccount { get; set; }

        public string SQLUserName { get; set; }

        public string SQLPassWord { get; set; }
    }

    /// <summary>
    /// A named Oracle connection of the general settings.
    /// </summary>
    public class OracleServerSettingInfoModel
    {
        public string OracleServerConnectionName { get; set; }

        public string OracleServerAddress { get; set; }

        public string OracleDatabaseName { get; set; }

        public string OracleServiceName { get; set; }

        public string OracleUserName { get; set; }

        public string OraclePassWord { get; set; }
    }

    /// <summary>
    /// A named MySQL connection of the general settings.
    /// </summary>
    public class MySQLSettingInfoModel
    {
        public string MySQLConnectionName { get; set; }

        public string MySQLAddress { get; set; }

        public string MySQLDatabaseName { get; set; }

        public string MySQLUserName { get; set; }

        public string MySQLPassWord { get; set; }
    }
}
