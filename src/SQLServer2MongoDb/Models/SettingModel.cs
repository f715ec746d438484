using ObdeNix.Report.Models;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Contents of general.release.conf: the named SQL Server, Oracle and MySQL connections, the
    /// web server, startup and supervision switches, the MongoDB tools folder, the OpenAI key, the
    /// users, groups and API keys of the web server, and the global script functions. The flat
    /// SQL, Oracle and MySQL fields hold the connection being edited on the settings screen.
    /// </summary>
    public class SettingModel
    {
        public string AppId { get; set; }

        public bool IsSendInfoToServer { get; set; }

        public bool RunApiServer { get; set; }

        public int ApiServerPort { get; set; } = 80;

        public bool RunWhenStartup { get; set; }

        public bool AutoRestartApp { get; set; }

        public bool UseSupervision { get; set; }

        public string MongoDbBinPath { get; set; }

        public string OpenAPIKey { get; set; }

        public string OpenAPIModel { get; set; }

        public List<SQLServerSettingInfoModel> SqlServers { get; set; } = new List<SQLServerSettingInfoModel>();

        public string SqlServerConnectionName { get; set; }

        public string SQLServerName { get; set; }

        public string SQLDatabaseName { get; set; }

        public bool SQLAuthentication { get; set; }

        public bool EnableAccount { get; set; }

        public string SQLUserName { get; set; }

        public string SQLPassWord { get; set; }

        public List<OracleServerSettingInfoModel> OracleServers { get; set; } = new List<OracleServerSettingInfoModel>();

        public string OracleServerConnectionName { get; set; }

        public string OracleServerAddress { get; set; }

        public string OracleDatabaseName { get; set; }

        public string OracleServiceName { get; set; }

        public string OracleUserName { get; set; }

        public string OraclePassWord { get; set; }

        public List<MySQLSettingInfoModel> MySQLServers { get; set; } = new List<MySQLSettingInfoModel>();

        public string MySQLConnectionName { get; set; }

        public string MySQLAddress { get; set; }

        public string MySQLDatabaseName { get; set; }

        public string MySQLUserName { get; set; }

        public string MySQLPassWord { get; set; }

        public List<UserGroup> UserGroups { get; set; } = new List<UserGroup>();

        public List<User> Users { get; set; } = new List<User>();

        public List<ApiKey> ApiKeys { get; set; } = new List<ApiKey>();

        public List<GlobalFunctionModel> GlobalFunctions { get; set; } = new List<GlobalFunctionModel>();
    }
}
