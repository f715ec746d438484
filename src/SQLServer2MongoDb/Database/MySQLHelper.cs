using MySql.Data.MySqlClient;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// MySQL (and MariaDB) access, the same surface as SQLServerHelper.
    /// </summary>
    public static class MySQLHelper
    {
        private static string GetSqlConnectionString(string server, string database, string userName, string password)
        {
            var builder = new MySqlConnectionStringBuilder();
            builder.Server = server ?? "";
            if (!string.IsNullOrEmpty(database))
            {
                builder.Database = database;
            }
            builder.UserID = userName ?? "";
            builder.Password = password ?? "";
            return builder.ConnectionString;
        }

        public static string GetSqlConnectionString(SQLConnectionModelUI connectionInfo)
        {
            return GetSqlConnectionString(connectionInfo.ServerName, connectionInfo.DatabaseName, connectionInfo.UserName, connectionInfo.PassWord);
        }

        /// <summary>
        /// The destination holds a whole connection string; its database name, when set, replaces
        /// the database of that string.
        /// </summary>
        public static string GetSqlConnectionString(MongoDBConnectionModelUI connectionInfo)
        {
            var builder = new MySqlConnectionStringBuilder(connectionInfo.ConnectionString);
            if (!string.IsNullOrEmpty(connectionInfo.DatabaseName))
            {
                builder.Database = connectionInfo.DatabaseName;
            }
            return builder.ConnectionString;
        }

        public static MySqlConnection ConnectToDb(MongoDBConnectionModelUI connectionInfo)
        {
            var connection = new MySqlConnection(GetSqlConnectionString(connectionInfo));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Returns null when the connection opens, otherwise the error text.
        /// </summary>
        public static Task<string> TestConnection(SettingModel setting)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var connection = new MySqlConnection(GetSqlConnectionString(setting.MySQLAddress, setting.MySQLDatabaseName, setting.MySQLUserName, setting.MySQLPassWord)))
                    {
                        connection.Open();
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            });
        }

        private static MySqlCommand CreateCommand(string sql, MySqlConnection connection, Dictionary<string, object> parameters)
        {
            return DbCommandHelper.WithParameters(new MySqlCommand(sql, connection), parameters);
        }

        /// <summary>
        /// Reads the rows of sql through func, as DbCommandHelper.ReadRows does.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, SQLConnectionModelUI connectionInfo, string sql, MemoryOptimizationCallback callback, Func<MySqlDataReader, int, T> func, int limit = -1, Dictionary<string, object> parameters = null)
        {
            using (var connection = new MySqlConnection(GetSqlConnectionString(connectionInfo)))
            {
                connection.Open();
                using (var command = CreateCommand(sql, connection, parameters))
                using (var reader = command.ExecuteReader())
                {
                    return DbCommandHelper.ReadRows(queryService, reader, callback, func, limit);
                }
            }
        }

        public static DataTable GetDataTable(SQLConnectionModelUI connectionInfo, string sql)
        {
            using (var connection = new MySqlConnection(GetSqlConnectionString(connectionInfo)))
            {
                connection.Open();
                return GetDataTable(null, connection, sql, null);
            }
        }

        public static DataTable GetDataTable(QueryServiceInfomation queryService, MySqlConnection connection, string sql, Dictionary<string, object> parameters)
        {
            var table = new DataTable();
            using (var command = CreateCommand(sql, connection, parameters))
            using (var adapter = new MySqlDataAdapter(command))
            {
                adapter.Fill(table);
            }
            return table;
        }

        public static int ExecuteNonQuery(string sql, MySqlConnection connection, Dictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, connection, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static int UpdateOne(string sql, MySqlConnection connection, Dictionary<string, object> parameters)
        {
            return ExecuteNonQuery(sql, connection, parameters);
        }

        /// <summary>
        /// sql ends with the statement that selects the new auto-increment value.
        /// </summary>
        public static long InsertWidthIdentity(string sql, MySqlConnection connection, Dictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, connection, parameters))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
