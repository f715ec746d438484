using SQLServer2MongoDb.Models;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// What the row parsers need to know of the file being read: its name and sheet, and for each
    /// mapped data index the index of its cell.
    /// </summary>
    public class ReadExcelProcessInfo
    {
        public string FileName { get; set; }

        public string SheetName { get; set; }

        public bool AddFileNameField { get; set; }

        public bool IsFoundFirstRow { get; set; }

        public Dictionary<int, int> SupportColumnsIndex { get; set; }

        public Dictionary<int, ColumnImportInfo> SupportColumnsInfo { get; set; }
    }
}
