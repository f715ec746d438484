using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// What SQLServerHelper and MySQLHelper share: parameters and the row read loop.
    /// </summary>
    internal static class DbCommandHelper
    {
        /// <summary>
        /// Values go in as parameters; "@" is added to a name that lacks it, and null becomes
        /// DBNull.
        /// </summary>
        public static TCommand WithParameters<TCommand>(TCommand command, Dictionary<string, object> parameters) where TCommand : DbCommand
        {
            command.CommandTimeout = 0;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.Key.StartsWith("@") ? parameter.Key : "@" + parameter.Key;
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
            }
            return command;
        }

        /// <summary>
        /// Reads the rows one by one through func (rowIndex starts at 0), at most limit rows when
        /// limit is positive. With a callback each item is handed to it instead of being returned,
        /// and a stopped query ends the read.
        /// </summary>
        public static List<T> ReadRows<TReader, T>(QueryServiceInfomation queryService, TReader reader, MemoryOptimizationCallback callback, Func<TReader, int, T> func, int limit) where TReader : DbDataReader
        {
            var items = new List<T>();
            if (callback != null && !callback.beforeSync(true, reader.HasRows))
            {
                return null;
            }
            int rowIndex = 0;
            while ((queryService == null || queryService.IsRunning) && (limit <= 0 || rowIndex < limit) && reader.Read())
            {
                T item = func(reader, rowIndex);
                rowIndex++;
                if (item == null)
                {
                    continue;
                }
                if (callback != null)
                {
                    callback.syncItem(item as QueryServiceInfomation.RowInfo);
                    callback.releaseItem?.Invoke(item as QueryServiceInfomation.RowInfo);
                }
                else
                {
                    items.Add(item);
                }
            }
            callback?.afterSync(rowIndex);
            return items;
        }
    }
}
