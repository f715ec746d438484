/*
 * Keeps the saved query list in one JSON settings file under the user's application data folder,
 * and each query's run state (last order value, synced files, next process time) in a small JSON
 * file of its own. Load must run first: it resolves the paths, reads the main file or falls back
 * to the newest usable backup, restores connection values from their backup fields, and moves
 * per-query state out of the main file once. Until Load succeeds, SaveProc and
 * Save(QuerySettingInfo) write nothing. Query list edits take _lockCS and rewrite the whole file;
 * per-query state is cached under _lockQueryDetailSetting and written back only when marked
 * changed.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace SQLServer2MongoDb.Settings
{
    /// <summary>
    /// Root object of the main settings file; the constructor gives an empty list and ConfigName
    /// defaults to an empty string, so a new instance serializes to a usable file.
    /// </summary>
    public class QuerySettingInfo
    {
        public List<QueryViewModel> QueryList { get; set; }
        public string ConfigName { get; set; } = string.Empty;
        public QuerySettingInfo()
        {
            QueryList = new List<QueryViewModel>();
        }
    }

    public class AppSetting
    {
        private static AppSetting _instance;
        private string _appDataPath;
        /// <summary>
        /// Set only at the end of a successful Load; while false, both save paths return without
        /// writing, so a failed or partial load never overwrites the file on disk.
        /// </summary>
        private bool _isReady = false;
        /// <summary>
        /// The app folder itself, kept because _appDataPath is later pointed at the main file; the
        /// per-query files and the marker file live here.
        /// </summary>
        private string _rootPath;

        public QuerySettingInfo QuerySetting { get; set; }

        public static AppSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppSetting();
                }

                return _instance;
            }
        }

        /// <summary>
        /// A query whose Id is already listed is ignored, so adding it twice neither duplicates it
        /// nor rewrites the file; otherwise the same instance is appended and saved.
        /// </summary>
        public void AddNewQuery(QueryViewModel query)
        {
            lock (_lockCS)
            {
                if (QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id) != null)
                {
                    return;
                }
                QuerySetting.QueryList.Add(query);
                SaveProc();
            }
        }

        /// <summary>
        /// Ids are checked against the growing list, so a repeated Id inside the argument is added
        /// once; the file is written once after the loop, even when nothing was added.
        /// </summary>
        public void AddNewQueries(List<QueryViewModel> queries)
        {
            lock (_lockCS)
            {
                foreach (var query in queries)
                {
                    if (QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id) != null)
                    {
                        continue;
                    }
                    QuerySetting.QueryList.Add(query);
                }
                SaveProc();
            }
        }

        /// <summary>
        /// Returns false when no query has the id or when removing or saving throws; SaveProc
        /// swallows its own write errors, so true means the query left the in-memory list.
        /// </summary>
        public bool DeleteQuery(Guid id)
        {
            lock (_lockCS)
            {
                try
                {
                    var query = QuerySetting.QueryList.Find(x => x.Query.Id == id);
                    if (query == null)
                    {
                        return false;
                    }
                    QuerySetting.QueryList.Remove(query);
                    SaveProc();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Queries in the group are kept and only detached by setting GroupId to null; the file is
        /// rewritten only if at least one query matched, and any exception is swallowed.
        /// </summary>
        public void RemoveQueryGroup(string groupId)
        {
            lock (_lockCS)
            {
                try
                {
                    bool isChange = false;
                    foreach (var query in QuerySetting.QueryList)
                    {
                        if (query.Query.GroupId == groupId)
                        {
                            query.Query.GroupId = null;
                            isChange = true;
                        }
                    }
                    if (isChange)
                    {
                        SaveProc();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// After Load this is the main settings file path, not the folder; GetBackupSetting copies
        /// a backup onto it.
        /// </summary>
        public string AppDataFilePath
        {
            get
            {
                return _appDataPath;
            }
        }

        /// <summary>
        /// The FileSynced classes are a narrow view of the main file's JSON: Json.NET fills only
        /// the members they declare (query Id, NextProcessTime, FilesSynced, LastOrderValue) and
        /// skips the rest, which lets GenDetailQuerySetting read per-query state without the full
        /// view models.
        /// </summary>
        private class FileSyncedQuerySettingInfo
        {
            public List<FileSyncedQuerySetting> QueryList { get; set; }

            public FileSyncedQuerySettingInfo()
            {
                QueryList = new List<FileSyncedQuerySetting>();
            }
        }
        private class FileSyncedQuerySetting
        {
            public FileSyncedSQLConnectionModelUI SQLConnectionInfo { get; set; }
            public FileSyncedQueryInfo Query { get; set; }
            public object LastOrderValue { get; set; }
        }

        private class FileSyncedSQLConnectionModelUI
        {
            public List<string> FilesSynced { get; set; }
        }

        private class FileSyncedQueryInfo
        {
            public FileSyncedSchedule Schedule { get; set; }
            public Guid Id { get; set; } = Guid.NewGuid();
        }
        private class FileSyncedSchedule
        {
            public DateTime? NextProcessTime { get; set; }
        }

        /// <summary>
        /// One QueryDetailModel per query id, loaded lazily from its report file and handed out by
        /// reference, so callers edit the cached instance and SaveDetailQuery writes that same
        /// instance back.
        /// </summary>
        private Dictionary<Guid, QueryDetailModel> _queryDetailSettings = new Dictionary<Guid, QueryDetailModel>();
        public object _lockQueryDetailSetting = new object();
        /// <summary>
        /// Taken by Load, the query list edit methods, SaveSetting and the parameterless Save
        /// around reads and writes of QuerySetting.
        /// </summary>
        private object _lockCS = new object();

        public AppSetting()
        {
        }

        /// <summary>
        /// Returns false only when the main file is empty, missing or unparsable and no backup can
        /// be used; on every return QuerySetting and its list are non-null.
        /// </summary>
        public bool Load()
        {
            lock (_lockCS)
            {
                // True when the folder or the main file was missing; an empty read is then a
                // normal first start and an empty list is kept instead of searching for a backup.
                bool isFirstOpen = false;
                try
                {
                    QuerySetting = new QuerySettingInfo();
                    _appDataPath = System.Environment.ExpandEnvironmentVariables("%appdata%");
                    _appDataPath = System.IO.Path.Combine(_appDataPath, "ObdeNixReport");

                    if (!Directory.Exists(_appDataPath))
                    {
                        Directory.CreateDirectory(_appDataPath);
                        isFirstOpen = true;
                    }

                    // Captured before _appDataPath is redirected to the main file, which every
                    // later path builds on.
                    _rootPath = _appDataPath ?? "";

                    _appDataPath = System.IO.Path.Combine(_appDataPath, "report.release.conf");
                    if (!File.Exists(_appDataPath))
                    {
                        isFirstOpen = true;
                    }
                    var setting = LoadSetting();
                    if (!string.IsNullOrEmpty(setting))
                    {
                        // Text such as "null" deserializes to null; the finally block replaces it
                        // with an empty setting.
                        QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(setting);
                    }
                    else if (!isFirstOpen)
                    {
                        // An empty or missing file on a later run means the settings were lost, so
                        // the newest backup is copied in and loaded for this session.
                        if (!GetBackupSetting())
                        {
                            MessageBox.Show($"Can't load setting file {_appDataPath}");
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    // Parse failures also fall back to a backup copy, loaded the same way.
                    if (!GetBackupSetting())
                    {
                        MessageBox.Show($"Can't load setting file {_appDataPath}");
                        return false;
                    }
                }
                finally
                {
                    // Runs on the return false paths as well, so the setting is normalized and
                    // migration attempted even when Load fails, while _isReady stays false.
                    if (QuerySetting == null)
                    {
                        QuerySetting = new QuerySettingInfo();
                    }
                    if (QuerySetting.QueryList == null)
                    {
                        QuerySetting.QueryList = new List<QueryViewModel>();
                    }
                    foreach (var query in QuerySetting.QueryList)
                    {
                        // SaveProc copies the live server name and connection string into the Bk
                        // fields before each write, so for queries whose ServerType is not 2 or 3
                        // this puts back the last saved values when they are non-empty.
                        if (query.SQLConnectionInfo.ServerType != 2 && query.SQLConnectionInfo.ServerType != 3)
                        {
                            if (!string.IsNullOrEmpty(query.SQLConnectionInfo.BkServerName))
                            {
                                query.SQLConnectionInfo.ServerName = query.SQLConnectionInfo.BkServerName;
                            }
                            if (!string.IsNullOrEmpty(query.MongoDBConnectionInfo.BkConnectionString))
                            {
                                query.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.BkConnectionString;
                            }
                        }
                    }
                    // Runs before _isReady is set, so its SaveProc call writes nothing.
                    GenDetailQuerySetting();
                }
                _isReady = true;
                return true;
            }
        }

        /// <summary>
        /// One-time migration guarded by a marker file in the app folder: if the marker is absent
        /// and queries exist, the main file is reread through the narrow view and each query's
        /// state is written to its own report file and cached. The marker is created in finally
        /// whatever happened, including when the list is empty, so later loads skip this; a failure
        /// for one query only skips that query.
        /// </summary>
        private void GenDetailQuerySetting()
        {
            string tag = System.IO.Path.Combine(_rootPath, "1.4.1.5.txt");
            if (File.Exists(tag))
            {
                return;
            }
            try
            {
                if (QuerySetting.QueryList.Count == 0)
                {
                    return;
                }
                FileSyncedQuerySettingInfo smallSetting = null;
                var setting = LoadSetting();
                if (!string.IsNullOrEmpty(setting))
                {
                    smallSetting = JsonConvert.DeserializeObject<FileSyncedQuerySettingInfo>(setting);
                }

                if (smallSetting != null && smallSetting.QueryList.Count > 0)
                {
                    foreach (var subSetting in smallSetting.QueryList)
                    {
                        try
                        {
                            // Same per-query file name as LoadQueryDetailSetting and
                            // SaveDetailQuery build.
                            var appDataPath = System.IO.Path.Combine(_rootPath, $"report_{subSetting.Query.Id.ToString()}.conf");
                            var query = new QueryDetailModel();
                            query.LastOrderValue = subSetting.LastOrderValue;
                            query.FilesSynced = subSetting.SQLConnectionInfo?.FilesSynced;
                            query.NextProcessTime = subSetting.Query?.Schedule?.NextProcessTime;

                            File.WriteAllText(appDataPath, JsonConvert.SerializeObject(query));
                            // A repeated id makes Add throw after its file was written; the inner
                            // catch moves on to the next query.
                            _queryDetailSettings.Add(subSetting.Query.Id, query);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    File.Create(tag).Close();
                }
                catch
                {
                }

                SaveProc();
            }
        }

        /// <summary>
        /// Returns the cached model, or loads and caches one on a miss; the load never returns
        /// null, so later calls get the same instance.
        /// </summary>
        public QueryDetailModel GetQueryDetailSetting(Guid queryId)
        {
            lock (_lockQueryDetailSetting)
            {
                if (_queryDetailSettings.ContainsKey(queryId))
                {
                    return _queryDetailSettings[queryId];
                }
                var setting = LoadQueryDetailSetting(queryId);
                _queryDetailSettings.Add(queryId, setting);
                return setting;
            }
        }

        /// <summary>
        /// Same cache-then-load path as GetQueryDetailSetting, without taking
        /// _lockQueryDetailSetting.
        /// </summary>
        public QueryDetailModel GetQueryDetailSettingWithoutLock(Guid queryId)
        {
            if (_queryDetailSettings.ContainsKey(queryId))
            {
                return _queryDetailSettings[queryId];
            }
            var setting = LoadQueryDetailSetting(queryId);
            _queryDetailSettings.Add(queryId, setting);
            return setting;
        }

        /// <summary>
        /// Every failure gives a fresh empty model: missing file, whitespace-only text, JSON that
        /// deserializes to null, or any read or parse exception.
        /// </summary>
        private QueryDetailModel LoadQueryDetailSetting(Guid queryId)
        {
            try
            {
                var appDataPath = System.IO.Path.Combine(_rootPath, $"report_{queryId.ToString()}.conf");

                if (!File.Exists(appDataPath))
                {
                    return new QueryDetailModel();
                }
                var str = File.ReadAllText(appDataPath);
                if (string.IsNullOrWhiteSpace(str))
                {
                    return new QueryDetailModel();
                }

                var result = JsonConvert.DeserializeObject<QueryDetailModel>(str);

                return result == null ? new QueryDetailModel() : result;
            }
            catch
            {
                return new QueryDetailModel();
            }
        }

        /// <summary>
        /// Loads the model into the cache if needed, then writes only when HasChanged is set; the
        /// flag is cleared under the same lock after the write, so a second save of an unchanged
        /// model writes nothing, and a write that throws leaves the flag set for the next call.
        /// </summary>
        public void SaveDetailQuery(Guid queryId)
        {
            try
            {
                var setting = GetQueryDetailSetting(queryId);
                lock (_lockQueryDetailSetting)
                {
                    if (!setting.HasChanged)
                    {
                        return;
                    }
                    var str = JsonConvert.SerializeObject(setting);
                    if (str == null)
                        return;

                    var appDataPath = System.IO.Path.Combine(_rootPath, $"report_{queryId.ToString()}.conf");

                    // FileMode.Create truncates an existing file before the new text is written.
                    using (FileStream fs = new FileStream(appDataPath, FileMode.Create))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.Write(str);
                        }
                    }
                    setting.HasChanged = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once; the caller can't wait for the write or learn whether it failed, since
        /// SaveDetailQuery swallows its exceptions.
        /// </summary>
        public void SaveDetailQueryAsync(Guid queryId)
        {
            var t = new Thread(() =>
            {
                this.SaveDetailQuery(queryId);
            });
            t.Start();
        }

        /// <summary>
        /// Scans BkConfig under the executable's folder for .conf files, skips any under 1024 bytes
        /// or whose name is not a dd_MM_yyyy_HH_mm_ss timestamp, and picks the latest parsed time;
        /// names are compared as times, not as text, because the day comes first. Returns false
        /// when no file qualifies.
        /// </summary>
        private bool GetBackupSetting()
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BkConfig");
            if (!Directory.Exists(path))
            {
                return false;
            }

            var files = Directory.GetFiles(path, "*.conf");
            DateTime? lastDate = null;
            string file = null;
            foreach (var f in files)
            {
                if (new FileInfo(f).Length < 1024)
                {
                    continue;
                }
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "dd_MM_yyyy_HH_mm_ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                {
                    if (lastDate == null)
                    {
                        lastDate = date;
                        file = f;
                    }
                    else if (date > lastDate)
                    {
                        lastDate = date;
                        file = f;
                    }
                }
            }
            if (lastDate == null || file == null)
            {
                return false;
            }
            // Overwrites the live settings file with the chosen backup, which this session then uses.
            File.Copy(file, AppDataFilePath, true);
            // Reads the backup file itself, whose content was just copied over the main file.
            QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(File.ReadAllText(file));
            return true;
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
        /// Rewrites the whole main file from QuerySetting; callers hold _lockCS. Each query's live
        /// server name and connection string are first copied into the Bk fields that Load
        /// restores, and serialization or write errors are swallowed.
        /// </summary>
        private void SaveProc()
        {
            if (!_isReady)
            {
                return;
            }
            // If the file can't be created, nothing is written.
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
            foreach (var query in QuerySetting.QueryList)
            {
                query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
            }
            try
            {
                var str = JsonConvert.SerializeObject(QuerySetting);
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
        /// Unknown ids are ignored. The stored instance stays in the list and only its sections are
        /// replaced with those of a deep clone, so it shares no objects with the caller's view
        /// model while other holders of the stored instance see the new values.
        /// </summary>
        public void SaveSetting(QueryViewModel _query)
        {
            lock (_lockCS)
            {
                var query = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if (query == null)
                {
                    return;
                }
                _query = Util.Util.DeepClone(_query);
                query.MappingInfo = _query.MappingInfo;
                query.MongoDBConnectionInfo = _query.MongoDBConnectionInfo;
                query.SQLConnectionInfo = _query.SQLConnectionInfo;

                query.InsertAndUpdateInfo = _query.InsertAndUpdateInfo;

                query.Query = _query.Query;

                query.DataSources = _query.DataSources;

                SaveProc();
            }
        }


        /// <summary>
        /// Replaces the whole setting object and writes it; does nothing before Load succeeds, and
        /// unlike SaveProc, serialization and write exceptions reach the caller.
        /// </summary>
        public void Save(QuerySettingInfo querySetting)
        {
            if (!_isReady)
            {
                return;
            }
            QuerySetting = querySetting;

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
            foreach (var query in querySetting.QueryList)
            {
                query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
            }
            var str = JsonConvert.SerializeObject(querySetting);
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

        /// <summary>
        /// Writes the current in-memory setting under _lockCS.
        /// </summary>
        public void Save()
        {
            lock (_lockCS)
            {
                SaveProc();
            }
        }
    }
}
