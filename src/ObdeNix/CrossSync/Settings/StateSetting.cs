using Newtonsoft.Json;
using System;
using System.IO;

namespace ObdeNix.CrossSync.Settings
{
    /// <summary>
    /// Screen state kept across runs in state.release.conf beside the other settings files: the
    /// selected report tab and the width of the group panel (-1 when none was chosen). Changes
    /// are kept in memory and written by Close, which the web server's Stop calls when the
    /// program closes or restarts.
    /// </summary>
    public class StateSetting
    {
        private static StateSetting _instance;
        private string _appDataPath;

        public int SelectedQueryTabIndex { get; set; } = -1;

        public int GroupTabWidth { get; set; } = -1;

        public void UpdateSelectedQueryTabIndex(int index)
        {
            SelectedQueryTabIndex = index;
        }

        public void UpdateGroupTabWidth(int width)
        {
            GroupTabWidth = width;
        }

        /// <summary>
        /// Write errors are swallowed, as in GeneralSetting.Save.
        /// </summary>
        public void Close()
        {
            try
            {
                File.WriteAllText(_appDataPath, JsonConvert.SerializeObject(this));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        private static StateSetting Load()
        {
            var path = System.Environment.ExpandEnvironmentVariables("%appdata%");
            path = System.IO.Path.Combine(path, "ObdeNixReport", "state.release.conf");
            StateSetting setting = null;
            try
            {
                if (File.Exists(path))
                {
                    setting = JsonConvert.DeserializeObject<StateSetting>(File.ReadAllText(path));
                }
            }
            catch (Exception)
            {
            }
            setting = setting ?? new StateSetting();
            setting._appDataPath = path;
            return setting;
        }

        public static StateSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Load();
                }

                return _instance;
            }
        }
    }
}
