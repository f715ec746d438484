// Stand-in for the outside library Oracle.DataAccess (ODP.NET), which no package registry here
// serves: a command runs only on an open connection, and no connection opens in this build.
using System;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public OracleConnection Connection { get; set; }

        public int CommandTimeout { get; set; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleDataReader ExecuteReader()
        {
            throw NotOpen();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A command needs an open connection, and none opens without an Oracle client.
        /// </summary>
        private static InvalidOperationException NotOpen()
        {
            return new InvalidOperationException("The Oracle connection is not open: no Oracle client (Oracle.DataAccess) is available in this build.");
        }
    }
}
