namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A field of the source as the mapping offers it: its name, its type name ("String",
    /// "Int32", "DateTime" ...) and whether it may be null.
    /// </summary>
    public class MongoDBFieldInfo : BaseModel
    {
        public string MongoFieldName { get; set; }
        public string MongoFieldDataType { get; set; }
        public bool AllowNull { get; set; }

        public MongoDBFieldInfo()
        {
        }

        public MongoDBFieldInfo(MongoDBFieldInfo src)
        {
            MongoFieldName = src.MongoFieldName;
            MongoFieldDataType = src.MongoFieldDataType;
            AllowNull = src.AllowNull;
        }
    }
}
