/*
 * Loads the general settings from a JSON file in the same application data folder when Instance is
 * first read, and writes them back on Save. Read or parse errors are swallowed and leave a default
 * model. After loading, an empty SQL Server or Oracle list gets one entry named Default, built
 * from the model's flat connection fields. GetClientId creates and saves an id the first time it
 * is requested.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using System;
using System.IO;

namespace SQLServer2MongoDb.Settings
{
    public class GeneralSetting
    {
        private string _appDataPath;
        private static GeneralSetting _instance;

        public SettingModel SettingData { get; set; }

        public GeneralSetting()
        {
            try
            {
                SettingData = new SettingModel();
                _appDataPath = System.Environment.ExpandEnvironmentVariables("%appdata%");
                _appDataPath = System.IO.Path.Combine(_appDataPath, "ObdeNixReport");

                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }
                // From here _appDataPath is the file path, not the folder, for LoadSetting and
                // Save.
                _appDataPath = System.IO.Path.Combine(_appDataPath, "general.release.conf");
                var setting = LoadSetting();
                if (!string.IsNullOrEmpty(setting))
                {
                    SettingData = JsonConvert.DeserializeObject<SettingModel>(setting);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (SettingData == null)
                {
                    SettingData = new SettingModel();
                }
                // The Default entry copies the model's flat SQL Server fields (server, database,
                // credentials, authentication flags), so the list holds at least one connection
                // after loading; it reaches disk only on a later Save.
                if (SettingData.SqlServers == null || SettingData.SqlServers.Count == 0)
                {
                    SettingData.SqlServers.Add(new SQLServerSettingInfoModel()
                    {
                        SqlServerConnectionName = "Default",
                        EnableAccount = SettingData.EnableAccount,
                        SQLAuthentication = SettingData.SQLAuthentication,
                        SQLDatabaseName = SettingData.SQLDatabaseName,
                        SQLPassWord = SettingData.SQLPassWord,
                        SQLServerName = SettingData.SQLServerName,
                        SQLUserName = SettingData.SQLUserName
                    });
                }
                // Same for Oracle: an empty list gets a Default entry built from the flat Oracle
                // fields.
                if (SettingData.OracleServers == null || SettingData.OracleServers.Count == 0)
                {
                    SettingData.OracleServers.Add(new OracleServerSettingInfoModel()
                    {
                        OracleServerConnectionName = "Default",
                        OracleDatabaseName = SettingData.OracleDatabaseName,
                        OraclePassWord = SettingData.OraclePassWord,
                        OracleServerAddress = SettingData.OracleServerAddress,
                        OracleServiceName = SettingData.OracleServiceName,
                        OracleUserName = SettingData.OracleUserName
                    });
                }
            }
        }
        /// <summary>
        /// Load setting file
        /// </summary>
        /// <returns></returns>
        private string LoadSetting()
        {
            // Null when the file is missing, else its full text, which can be empty.
            if (!File.Exists(_appDataPath))
            {
                return null;
            }

            return File.ReadAllText(_appDataPath);
        }

        /// <summary>
        /// Creates the file if missing and gives up silently if that fails; otherwise truncates and
        /// rewrites it with the serialized model, swallowing any error.
        /// </summary>
        public void Save()
        {
            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return;
                }
            }

            try
            {
                var str = JsonConvert.SerializeObject(SettingData);
                if (str == null)
                    return;

                using (FileStream fs = new FileStream(_appDataPath, FileMode.Create))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(str);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A new GUID is generated only while AppId is empty and saved at once, so later calls, and
        /// later runs if the save succeeded, return the same id.
        /// </summary>
        public string GetClientId()
        {
            if (string.IsNullOrEmpty(SettingData.AppId))
            {
                SettingData.AppId = Guid.NewGuid().ToString();
                this.Save();
            }
            return SettingData.AppId;
        }

        public static GeneralSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GeneralSetting();
                }

                return _instance;
            }
        }
    }
}
