using SQLServer2MongoDb.Base;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The column mapping of a query: which source column fills which destination field. Null
    /// MappingColumnInfos means the columns were never loaded.
    /// </summary>
    public class MappingModel : ValidateBindableBase
    {
        private List<MappingColumnInfo> _mappingColumnInfos;
        private string _sqlTableName;
        private string _mongoCollectionName;

        public List<MappingColumnInfo> MappingColumnInfos
        {
            get { return _mappingColumnInfos; }
            set { _mappingColumnInfos = value; OnPropertyChanged(nameof(MappingColumnInfos)); }
        }

        public string SQLTableName
        {
            get { return _sqlTableName; }
            set { _sqlTableName = value; OnPropertyChanged(nameof(SQLTableName)); }
        }

        public string MongoCollectionName
        {
            get { return _mongoCollectionName; }
            set { _mongoCollectionName = value; OnPropertyChanged(nameof(MongoCollectionName)); }
        }
    }
}
