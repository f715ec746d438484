using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// A node of the table list: a root (a database or file) or one table, view or sheet.
    /// </summary>
    public class SQLTableAndViewModel
    {
        public string Schema { get; set; }

        public string Name { get; set; }

        public bool IsView { get; set; }

        public List<SQLTableAndViewModel> Children { get; set; } = new List<SQLTableAndViewModel>();

        public static SQLTableAndViewModel MakeRoot(string name)
        {
            return new SQLTableAndViewModel() { Name = name };
        }

        public static SQLTableAndViewModel MakeTable(string schema, string name, bool isView)
        {
            return new SQLTableAndViewModel() { Schema = schema, Name = name, IsView = isView };
        }
    }
}
