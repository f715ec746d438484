/*
 * Carries one export value with its data type name. When built from a row column, the value is the
 * column's MongoDataValue and the type is the mapping's selected type, or "String" when no mapping
 * column is given.
 */
using SQLServer2MongoDb.Models;
using System;

namespace SQLServer2MongoDb.Services
{
    public class ExportDataValueInfo
    {
        public object Value { get; set; }
        public string DataType { get; set; }

        public ExportDataValueInfo()
        {
            this.Value = null;
        }

        public ExportDataValueInfo(ColumnDataObj column, MappingColumnInfo mColumn)
        {
            this.Value = column.MongoDataValue;
            this.DataType = mColumn != null ? mColumn.SelectedFieldDataTypeItemText : "String";
        }
    }
}
