namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// The cell values of one sheet row, the first column at index 0.
    /// </summary>
    public class ExcelRow
    {
        public object[] CellValues;
    }
}
