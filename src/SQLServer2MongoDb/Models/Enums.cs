namespace SQLServer2MongoDb.Models
{
    public static class Enums
    {
        /// <summary>
        /// How the files of a synced folder are ordered (CSVHelper/ExcelHelper.GetAllFileOnFolder).
        /// </summary>
        public enum SortType
        {
            LastModified = 2
        }

        /// <summary>
        /// A file's text encoding (CSVHelper.GetEncodingCodePage).
        /// </summary>
        public enum FileEncodingType
        {
            UTF8 = 0
        }
    }
}
