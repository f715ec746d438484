using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// One row of ConfigQueryListWindow: a report of a saved config. A row under another one is
    /// indented by its level (the parent row sits above it); only the name and uri are shown.
    /// </summary>
    public class ConfigQuery
    {
        private QueryViewModel _query;
        private int _level;

        public ConfigQuery(QueryViewModel query, int level, ConfigQuery parent)
        {
            _query = query;
            _level = level;
        }

        public string Name => new string(' ', _level * 4) + _query.Query.Name;

        public string Uri => _query.Query.Uri;
    }
}
