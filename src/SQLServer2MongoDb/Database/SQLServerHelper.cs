/*
 * Builds SQL Server connection strings from the source model, the destination model or the
 * settings, and runs SQL commands. Methods that take a source model open their own connection and
 * close it before they return. Methods that take a SqlConnection use the caller's open connection,
 * such as the one ConnectToDb returns, and leave closing it to the caller. Every command is built
 * by CreateCommand, so DbCommandHelper.WithParameters attaches the parameters before the command
 * runs. TestConnection returns an error as text instead of throwing it.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// SQL Server access for the engine and the reports: the source is read on its own
    /// connection, the destination keeps the open connection that ConnectToDb returns.
    /// </summary>
    public static class SQLServerHelper
    {
        public static string GetSqlConnectionString(SQLConnectionModelUI connectionInfo)
        {
            var builder = new SqlConnectionStringBuilder();
            // The builder's setters reject null, so a missing server name becomes empty; the error
            // then surfaces when the connection opens.
            builder.DataSource = connectionInfo.ServerName ?? "";
            // With no catalog set, the login's default database is used.
            if (!string.IsNullOrEmpty(connectionInfo.DatabaseName))
            {
                builder.InitialCatalog = connectionInfo.DatabaseName;
            }
            // Without a user name the Windows account of the app is used.
            if (string.IsNullOrEmpty(connectionInfo.UserName))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = connectionInfo.UserName;
                // A null password is sent as empty, so a user with no password can still log in.
                builder.Password = connectionInfo.PassWord ?? "";
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// The destination holds a whole connection string; its database name, when set, replaces
        /// the catalog of that string.
        /// </summary>
        public static string GetSqlConnectionString(MongoDBConnectionModelUI connectionInfo)
        {
            // The stored string is parsed as is, so a malformed string throws here, not at Open.
            var builder = new SqlConnectionStringBuilder(connectionInfo.ConnectionString);
            if (!string.IsNullOrEmpty(connectionInfo.DatabaseName))
            {
                builder.InitialCatalog = connectionInfo.DatabaseName;
            }
            return builder.ConnectionString;
        }

        public static SqlConnection ConnectToDb(MongoDBConnectionModelUI connectionInfo)
        {
            var connection = new SqlConnection(GetSqlConnectionString(connectionInfo));
            // The connection is returned open; the caller owns it and must dispose it.
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Returns null when the connection opens, otherwise the error text.
        /// </summary>
        public static Task<string> TestConnection(SettingModel setting)
        {
            // Task.Run moves the blocking Open off the calling thread.
            return Task.Run(() =>
            {
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = setting.SQLServerName ?? "";
                if (!string.IsNullOrEmpty(setting.SQLDatabaseName))
                {
                    builder.InitialCatalog = setting.SQLDatabaseName;
                }
                // Here the SQLAuthentication flag picks the login mode, whereas the source model
                // picks it by whether a user name is set.
                if (setting.SQLAuthentication)
                {
                    builder.UserID = setting.SQLUserName ?? "";
                    builder.Password = setting.SQLPassWord ?? "";
                }
                else
                {
                    builder.IntegratedSecurity = true;
                }
                try
                {
                    // The connection is disposed right after it opens, so only reachability and
                    // login are tested.
                    using (var connection = new SqlConnection(builder.ConnectionString))
                    {
                        connection.Open();
                    }
                    // Null means success; any failure, including a malformed setting, becomes its
                    // message.
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            });
        }

        private static SqlCommand CreateCommand(string sql, SqlConnection connection, Dictionary<string, object> parameters)
        {
            return DbCommandHelper.WithParameters(new SqlCommand(sql, connection), parameters);
        }

        /// <summary>
        /// Reads the rows of sql through func, as DbCommandHelper.ReadRows does.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, SQLConnectionModelUI connectionInfo, string sql, MemoryOptimizationCallback callback, Func<SqlDataReader, int, T> func, int limit = -1, Dictionary<string, object> parameters = null)
        {
            using (var connection = new SqlConnection(GetSqlConnectionString(connectionInfo)))
            {
                connection.Open();
                // ReadRows must build the whole list while the reader is open, because the reader
                // and the connection are disposed as soon as it returns.
                using (var command = CreateCommand(sql, connection, parameters))
                using (var reader = command.ExecuteReader())
                {
                    return DbCommandHelper.ReadRows(queryService, reader, callback, func, limit);
                }
            }
        }

        public static DataTable GetDataTable(SQLConnectionModelUI connectionInfo, string sql)
        {
            using (var connection = new SqlConnection(GetSqlConnectionString(connectionInfo)))
            {
                connection.Open();
                // No parameters are passed, so sql must be complete as written.
                return GetDataTable(null, connection, sql, null);
            }
        }

        public static DataTable GetDataTable(QueryServiceInfomation queryService, SqlConnection connection, string sql, Dictionary<string, object> parameters)
        {
            var table = new DataTable();
            using (var command = CreateCommand(sql, connection, parameters))
            using (var adapter = new SqlDataAdapter(command))
            {
                // Fill loads every row into memory, unlike GetData, which can stop at a limit.
                adapter.Fill(table);
            }
            return table;
        }

        public static int ExecuteNonQuery(string sql, SqlConnection connection, Dictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, connection, parameters))
            {
                // Returns the number of affected rows, or -1 for statements that report no count,
                // such as those run under SET NOCOUNT ON.
                return command.ExecuteNonQuery();
            }
        }

        public static int UpdateOne(string sql, SqlConnection connection, Dictionary<string, object> parameters)
        {
            // Same as ExecuteNonQuery; it only gives updates their own name.
            return ExecuteNonQuery(sql, connection, parameters);
        }

        /// <summary>
        /// sql ends with the statement that selects the new identity value.
        /// </summary>
        public static long InsertWidthIdentity(string sql, SqlConnection connection, Dictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, connection, parameters))
            {
                // Convert.ToInt64 turns a decimal identity into a long, e.g. 42m becomes 42L; a
                // DBNull result throws InvalidCastException.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
