/*
 * Records one column on both sides of a transfer: the source column name and value, the
 * destination field name and value, and whether an error was flagged. The constructor sets all
 * five in that order.
 */
using Newtonsoft.Json;
using System;

namespace SQLServer2MongoDb.Services
{
    public class SimpleColumnData
    {
        public string SQLColumnName;
        public string MongoFieldName;
        public Object SQLValue;
        public Object MongoValue;
        public bool IsError;
        public SimpleColumnData(string sn, string mn, Object s, Object m, bool isError)
        {
            this.SQLColumnName = sn;
            this.MongoFieldName = mn;
            this.SQLValue = s;
            this.MongoValue = m;
            this.IsError = isError;
        }
    }
}
