namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A file column a CSV or Excel read imports, keyed by its column index: the column's name,
    /// its lower-case form and its form without accents (ToUnsignedLowerText).
    /// </summary>
    public class ColumnImportInfo
    {
        public string UnsignedLowerName { get; }
        public string Name { get; }
        public string LowerName { get; }

        public ColumnImportInfo(string unsignedLowerName, string name, string lowerName)
        {
            UnsignedLowerName = unsignedLowerName;
            Name = name;
            LowerName = lowerName;
        }
    }
}
