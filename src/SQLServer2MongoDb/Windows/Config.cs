using Newtonsoft.Json;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.IO;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// A saved, named copy of the whole report list. All configs are kept in one file beside
    /// report.release.conf; the name is the list's ConfigName.
    /// </summary>
    public class Config
    {
        public DateTime Time { get; set; }

        public QuerySettingInfo QuerySetting { get; set; }

        [JsonIgnore]
        public string Name => QuerySetting?.ConfigName;

        [JsonIgnore]
        public int Reports => QuerySetting?.QueryList?.Count ?? 0;

        private static string FilePath => Path.Combine(Path.GetDirectoryName(AppSetting.Instance.AppDataFilePath), "config.release.conf");

        /// <summary>
        /// A missing file means no config was saved yet.
        /// </summary>
        public static List<Config> LoadAll()
        {
            if (!File.Exists(FilePath))
            {
                return new List<Config>();
            }
            return JsonConvert.DeserializeObject<List<Config>>(File.ReadAllText(FilePath)) ?? new List<Config>();
        }

        public static void SaveAll(List<Config> configs)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(configs));
        }
    }
}
