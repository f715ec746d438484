// Stand-in for the outside library Oracle.DataAccess (ODP.NET), which no package registry here
// serves: fills a table from its select command.
using System;
using System.Data;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleCommand SelectCommand { get; }

        public int Fill(DataTable dataTable)
        {
            using (var reader = SelectCommand.ExecuteReader())
            {
                dataTable.Load(reader.Reader);
                return dataTable.Rows.Count;
            }
        }

        public void Dispose()
        {
        }
    }
}
