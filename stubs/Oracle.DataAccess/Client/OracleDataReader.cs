// Stand-in for the outside library Oracle.DataAccess (ODP.NET), which no package registry here
// serves: reads the rows of a result one at a time. Without an Oracle client no command yields
// one; the reader reads any result handed to it.
using System;
using System.Data;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleDataReader : IDisposable
    {
        internal OracleDataReader(IDataReader reader)
        {
            Reader = reader;
        }

        public object this[string name]
        {
            get { return Reader[name]; }
        }

        internal IDataReader Reader { get; }

        public bool Read()
        {
            return Reader.Read();
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
