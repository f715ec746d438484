using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// What a query has reached, kept in its own report_{id}.conf: the last order value, the next
    /// scheduled run and the files a folder source has synced. Every change sets HasChanged, which
    /// AppSetting.SaveDetailQuery writes and clears.
    /// </summary>
    public class QueryDetailModel
    {
        private object _lastOrderValue;
        private DateTime? _nextProcessTime;
        private List<string> _filesSynced = new List<string>();
        private Dictionary<string, string> _filesTimeSynced = new Dictionary<string, string>();
        private bool _saveFilesSynced = true;
        private bool _saveFileSyncedToMemory = true;

        public object LastOrderValue { get { return _lastOrderValue; } set { _lastOrderValue = value; HasChanged = true; } }
        public DateTime? NextProcessTime { get { return _nextProcessTime; } set { _nextProcessTime = value; HasChanged = true; } }
        public List<string> FilesSynced { get { return _filesSynced; } set { _filesSynced = value ?? new List<string>(); HasChanged = true; } }
        /// <summary>
        /// The time each synced file was synced; null when it is not known.
        /// </summary>
        public Dictionary<string, string> FilesTimeSynced { get { return _filesTimeSynced; } set { _filesTimeSynced = value ?? new Dictionary<string, string>(); HasChanged = true; } }
        /// <summary>
        /// Whether the synced files are written to the file; when not, they are kept only while
        /// the program runs.
        /// </summary>
        public bool SaveFilesSynced { get { return _saveFilesSynced; } set { _saveFilesSynced = value; HasChanged = true; } }
        /// <summary>
        /// Whether the synced files are remembered from one run to the next.
        /// </summary>
        public bool SaveFileSyncedToMemory { get { return _saveFileSyncedToMemory; } set { _saveFileSyncedToMemory = value; HasChanged = true; } }
        [JsonIgnore]
        public bool HasChanged { get; set; }

        public bool ShouldSerializeFilesSynced()
        {
            return SaveFilesSynced;
        }

        public bool ShouldSerializeFilesTimeSynced()
        {
            return SaveFilesSynced;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            HasChanged = false;
        }
    }
}
