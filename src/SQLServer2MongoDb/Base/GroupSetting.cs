using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Contents of group.release.conf: the report groups and the tab layout.
    /// </summary>
    public class GroupSettingModel
    {
        public List<GroupInfo> Groups { get; set; } = new List<GroupInfo>();

        public bool IsVerticalTabItem { get; set; }
    }

    /// <summary>
    /// Holds group.release.conf beside the other settings files. A missing or unreadable file
    /// gives empty settings; write errors are swallowed, as in GeneralSetting.
    /// </summary>
    public class GroupSetting
    {
        private static GroupSetting _instance;
        private string _appDataPath;

        public GroupSettingModel Setting { get; set; }

        /// <summary>
        /// Called after the groups or the reports in them change, so a view showing the groups can
        /// refresh; it does nothing until such a view sets it.
        /// </summary>
        public Action OnSettingChanged { get; set; } = () => { };

        public GroupSetting()
        {
            try
            {
                _appDataPath = System.Environment.ExpandEnvironmentVariables("%appdata%");
                _appDataPath = System.IO.Path.Combine(_appDataPath, "ObdeNixReport");
                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }
                _appDataPath = System.IO.Path.Combine(_appDataPath, "group.release.conf");
                if (File.Exists(_appDataPath))
                {
                    Setting = JsonConvert.DeserializeObject<GroupSettingModel>(File.ReadAllText(_appDataPath));
                }
            }
            catch (Exception)
            {
            }
            if (Setting == null)
            {
                Setting = new GroupSettingModel();
            }
        }

        public void AddGroup(GroupInfo group)
        {
            Setting.Groups.Add(group);
            Save();
            OnSettingChanged();
        }

        public GroupInfo FindGroupById(string id)
        {
            return Setting.Groups.Find(x => x.Id == id);
        }

        public void Save()
        {
            try
            {
                File.WriteAllText(_appDataPath, JsonConvert.SerializeObject(Setting));
            }
            catch (Exception)
            {
            }
        }

        public static GroupSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GroupSetting();
                }

                return _instance;
            }
        }
    }
}
