namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// The cells of one CSV line.
    /// </summary>
    public class MyDataRow
    {
        public object[] ItemArray;

        public MyDataRow(int numberOfColumn)
        {
            ItemArray = new object[numberOfColumn];
        }
    }
}
