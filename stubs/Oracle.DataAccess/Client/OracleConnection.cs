// Stand-in for the outside library Oracle.DataAccess (ODP.NET), which no package registry here
// serves and whose Oracle client cannot be had here: the client types keep the program's Oracle
// code compiling, and opening a connection fails with a clear message.
using System;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public void Open()
        {
            throw new InvalidOperationException("No Oracle client (Oracle.DataAccess) is available in this build, so an Oracle database cannot be opened.");
        }

        public void Dispose()
        {
        }
    }
}
