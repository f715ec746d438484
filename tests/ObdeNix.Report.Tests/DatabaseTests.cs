/*
 * Integration tests that run the data helpers against real endpoints: a MySQL-compatible server
 * reached with settings from environment variables, an in-process HTTP listener, and temporary
 * folders for spreadsheet and CSV files. Each MySQL test creates its own randomly named table
 * through CreateTable. The information_schema rows read back for that table feed
 * MappingColumnInfo.Parse, as when a mapping is built. ApiServer answers token, items and orders
 * requests on a free loopback port and records what the orders route receives, so the API tests
 * can check both the helpers' results and their requests. The file tests export to a temp folder
 * and read the file back through the same helper.
 */
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class DatabaseTests
    {
        // MariaDB on this machine (.ci/run creates the user and the database).
        private static readonly string Host = Environment.GetEnvironmentVariable("OBDENIX_MYSQL_HOST") ?? "127.0.0.1";
        /// <summary>
        /// Each setting falls back to a fixed default when its environment variable is unset.
        /// </summary>
        private static readonly string User = Environment.GetEnvironmentVariable("OBDENIX_MYSQL_USER") ?? "obdenix";
        private static readonly string Password = Environment.GetEnvironmentVariable("OBDENIX_MYSQL_PASSWORD") ?? "obdenix";
        private static readonly string Db = Environment.GetEnvironmentVariable("OBDENIX_MYSQL_DATABASE") ?? "obdenix_test";

        /// <summary>
        /// The helper takes its MySQL connection string and database from this destination model.
        /// Both constructor callbacks get empty bodies, and the second one returns false.
        /// </summary>
        private static MongoDBConnectionModelUI MySqlDestination()
        {
            return new MongoDBConnectionModelUI(_ => { }, () => false) { ConnectionString = $"Server={Host};User ID={User};Password={Password}", DatabaseName = Db };
        }

        private static string CreateTable(MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // The name is 't' plus the first 12 hex digits of a new GUID, so each test works on a
            // table of its own.
            string table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // Later tests depend on these four columns in this order: id (auto-increment key),
            // name (NOT NULL), and amount and created (both nullable).
            MySQLHelper.ExecuteNonQuery($"CREATE TABLE `{table}` (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL, amount DECIMAL(10,2) NULL, created DATETIME NULL)", connection, null);
            return table;
        }

        private static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void MySQLHelper_WritesTheDestinationTableAsTheEngineDoes()
        {
            using (var connection = MySQLHelper.ConnectToDb(MySqlDestination()))
            {
                string table = CreateTable(connection);
                // The column metadata is filtered by the @db and @table parameters. The id row
                // must show COLUMN_KEY 'PRI' and EXTRA 'auto_increment', as CreateTable declared
                // it.
                var info = MySQLHelper.GetDataTable(null, connection, "select * from information_schema.columns where TABLE_SCHEMA = @db and TABLE_NAME = @table",
                    new Dictionary<string, object> { { "@db", Db }, { "@table", table } });
                var idColumn = info.Select("COLUMN_NAME = 'id'")[0];
                Assert.Equal("PRI", idColumn["COLUMN_KEY"].ToString());
                Assert.Equal("auto_increment", idColumn["EXTRA"].ToString());

                // The statement ends with SELECT LAST_INSERT_ID(), which gives InsertWidthIdentity
                // the new key to return.
                string insert = $"INSERT INTO {table}(`name`,`amount`,`created`) VALUES(@name,@amount,@created);SELECT LAST_INSERT_ID();";
                long first = MySQLHelper.InsertWidthIdentity(insert, connection, new Dictionary<string, object> { { "@name", "Ann" }, { "@amount", 12.5m }, { "@created", new DateTime(2024, 3, 5, 10, 0, 0) } });
                // Null values for amount and created are stored as SQL NULL. Because the table is
                // new, the test expects the second key to follow the first directly.
                long second = MySQLHelper.InsertWidthIdentity(insert, connection, new Dictionary<string, object> { { "@name", "Bob" }, { "@amount", null }, { "@created", null } });
                Assert.Equal(first + 1, second);

                // Key lookups pass names without "@"; the helper adds it.
                Assert.Equal(1, MySQLHelper.UpdateOne($"UPDATE `{table}` set `amount` = @amount WHERE `id` = @id", connection, new Dictionary<string, object> { { "amount", 7m }, { "id", second } }));
                // Here the parameter name already carries its '@'. The result is the affected row
                // count, which is 1 for the deleted first row.
                Assert.Equal(1, MySQLHelper.ExecuteNonQuery($"DELETE FROM `{table}` WHERE `id` = @id", connection, new Dictionary<string, object> { { "@id", first } }));

                // Only Bob's row is left: amount holds the updated 7, and created comes back as
                // DBNull because values pass through a DataTable.
                var rows = MySQLHelper.GetDataTable(null, connection, $"SELECT * FROM `{table}`", null);
                Assert.Single(rows.Rows);
                Assert.Equal("Bob", rows.Rows[0]["name"]);
                Assert.Equal(7m, rows.Rows[0]["amount"]);
                Assert.Equal(DBNull.Value, rows.Rows[0]["created"]);
            }
        }

        [Fact]
        public void MySQLHelper_ReadsSourceRowsAsTheParsedMappingTypesThem()
        {
            // The table name is kept outside the using block because the rows are read later by
            // GetData, which gets the source model and no open connection.
            string table;
            var schema = new DataTable();
            using (var connection = MySQLHelper.ConnectToDb(MySqlDestination()))
            {
                table = CreateTable(connection);
                foreach (var name in new[] { "Ann", "Bob", "Cid" })
                {
                    // In a new table the three inserts get ids 1, 2 and 3 in insert order. The
                    // filter below depends on that.
                    MySQLHelper.ExecuteNonQuery($"INSERT INTO `{table}`(`name`,`amount`,`created`) VALUES(@name, 2.50, '2024-03-05 10:00:00')", connection, new Dictionary<string, object> { { "@name", name } });
                }
                // Sorting by ordinal_position keeps the schema rows in declaration order, so index
                // 0 is id, 1 is name, 2 is amount and 3 is created.
                schema = MySQLHelper.GetDataTable(null, connection, "select * from information_schema.columns where TABLE_SCHEMA = @db and TABLE_NAME = @table ORDER BY ordinal_position",
                    new Dictionary<string, object> { { "@db", Db }, { "@table", table } });
            }

            var columns = new List<MappingColumnInfo>();
            // Parse advances index by ref, once per column. Starting at 1 with four columns, it
            // ends at 5.
            int index = 1;
            foreach (DataRow row in schema.Rows)
            {
                var column = new MappingColumnInfo();
                // Parse reads one schema row for the MySQL server kind and returns true when it
                // accepts the row. Marking the column checked and using its own name as the
                // selected field gives a mapping that keeps every column.
                Assert.True(column.Parse((int)ServerTypeEnum.MySQL, row, ref index));
                column.IsChecked = true;
                column.SelectedFieldItemText = column.SQLColumnName;
                columns.Add(column);
            }
            Assert.Equal(5, index);
            // VARCHAR(50) NOT NULL yields a non-nullable column with length '50'. DECIMAL(10,2)
            // yields '10, 2', with a space after the comma.
            Assert.False(columns[1].SQLDataTypeIsNullable);
            Assert.Equal("50", columns[1].SQLColumnDataTypeLength);
            Assert.Equal("10, 2", columns[2].SQLColumnDataTypeLength);

            var source = new SQLConnectionModelUI(_ => { }) { ServerType = (int)ServerTypeEnum.MySQL, ServerName = Host, DatabaseName = Db, UserName = User, PassWord = Password, TableName = table };
            // Only ids 2 and 3 pass the filter, so Bob and Cid are read.
            string sql = $"SELECT * FROM `{table}` WHERE `id` >= @maxKeyId ORDER BY `id`";
            var parameters = new Dictionary<string, object> { { "@maxKeyId", 2 } };
            // Each reader row becomes the mapped values from GetMySQLDataValue, followed by the
            // row index that GetData passes. The expected arrays end in 0 and 1, so this index
            // counts returned rows from zero and is not the id.
            Func<MySql.Data.MySqlClient.MySqlDataReader, int, object[]> readRow = (reader, rowIndex) => columns.Select(x => RowInfoHelper.GetMySQLDataValue(reader, x)).Concat(new object[] { rowIndex }).ToArray();

            // A limit of -1 reads every matching row. The call with 1 below stops after a single
            // row.
            var rows = MySQLHelper.GetData(null, source, sql, null, readRow, -1, parameters);

            Assert.Equal(2, rows.Count);
            // Values come back typed by the parsed mapping: int id, string name, decimal 2.5 and
            // DateTime created.
            Assert.Equal(new object[] { 2, "Bob", 2.5m, new DateTime(2024, 3, 5, 10, 0, 0), 0 }, rows[0]);
            Assert.Equal(new object[] { 3, "Cid", 2.5m, new DateTime(2024, 3, 5, 10, 0, 0), 1 }, rows[1]);
            // A report's row limit stops the read.
            Assert.Single(MySQLHelper.GetData(null, source, sql, null, readRow, 1, parameters));
        }

        [Fact]
        public void MySQLHelper_ConnectionTestOfTheSettingsReturnsNullOrTheError()
        {
            // The connection is built from the MySQL fields of the settings model. The task's
            // result is null when login succeeds and the server's error text when it fails.
            var setting = new SettingModel() { MySQLAddress = Host, MySQLDatabaseName = Db, MySQLUserName = User, MySQLPassWord = Password };
            Assert.Null(MySQLHelper.TestConnection(setting).Result);

            // One extra character makes the password wrong. The test only checks that the message
            // contains 'denied'.
            setting.MySQLPassWord = Password + "x";
            Assert.Contains("denied", MySQLHelper.TestConnection(setting).Result);
        }

        /// <summary>
        /// Serves token, items and orders on 127.0.0.1 until the test ends; the requests to
        /// orders are kept.
        /// </summary>
        private class ApiServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Orders keeps each raw body sent to /orders. Headers keeps an
            /// 'Authorization|X-Api|Content-Type' string at the same index. The serving thread
            /// fills both under a lock on Orders.
            /// </summary>
            public readonly List<string> Orders = new List<string>();
            public readonly List<string> Headers = new List<string>();

            public ApiServer()
            {
                // A TcpListener on port 0 gets a free loopback port from the OS. The port is read
                // and released so that HttpListener can bind to it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = $"http://127.0.0.1:{port}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Requests are handled one at a time. The thread is a background thread so it does
                // not keep the process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                // Dispose closes the listener, which makes GetContext throw HttpListenerException;
                // the loop then returns.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    // The body is read whole before dispatch. The token route compares it with one
                    // exact JSON string, so different field order or spacing gets a 401.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string auth = context.Request.Headers["Authorization"];
                    int status = 200;
                    string answer = "";
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/token":
                            // A token is issued only for user 'u' with pass 'p' in fields named
                            // user and pass. It is nested under result.access_token.
                            if (body == "{\"user\":\"u\",\"pass\":\"p\"}") answer = "{\"result\":{\"access_token\":\"tok-1\"}}";
                            else status = 401;
                            break;
                        case "/items":
                            // This route requires the bearer token issued above. The items sit
                            // under data.items, and each has a nested address object.
                            if (auth == "Bearer tok-1") answer = "{\"data\":{\"items\":[{\"id\":1,\"name\":\"Ann\",\"address\":{\"city\":\"Hue\"}},{\"id\":2,\"name\":\"Bob\",\"address\":{\"city\":\"Hanoi\"}}]}}";
                            else status = 401;
                            break;
                        case "/orders":
                            lock (Orders)
                            {
                                Orders.Add(body);
                                Headers.Add(auth + "|" + context.Request.Headers["X-Api"] + "|" + context.Request.ContentType);
                            }
                            // Any body is recorded. A body containing 'fail' gets a 500 answer.
                            status = body.Contains("fail") ? 500 : 200;
                            break;
                        default:
                            // Unknown paths get a 404 with an empty body.
                            status = 404;
                            break;
                    }
                    // The status is set before the body is written, because HttpListener fixes the
                    // headers once output starts. Close sends the response.
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        [Fact]
        public void ApiHelper_ReadsTheItemsOfTheResponseWithTheFetchedToken()
        {
            using (var server = new ApiServer())
            {
                var logs = new List<string>();
                var triggerData = new ExecTriggerData();

                // Giving the token URL, the values u and p, and the field names user and pass
                // makes the helper fetch a token before the read. 'data.items' locates the item
                // array. The row callback returns each item dictionary unchanged.
                var items = ApiHelper.GetData(null, null, null, server.Url + "items", server.Url + "token", null, null, "u", "p", "user", "pass", 0, 0, 0, "data.items", null,
                    (dict, rowIndex, columnDataManager) => dict, (msg, type) => logs.Add(msg), true, triggerData);

                Assert.Equal(2, items.Count);
                // GetFieldValue and ContainsField follow dotted paths into nested objects. As
                // address shows, a nested object is returned as its JSON text.
                Assert.Equal("Bob", ApiHelper.GetFieldValue(items[1], "name"));
                Assert.True(ApiHelper.ContainsField(items[1], "address.city"));
                Assert.Equal("Hanoi", ApiHelper.GetFieldValue(items[1], "address.city"));
                Assert.False(ApiHelper.ContainsField(items[1], "address.zip"));
                Assert.Equal("{\"city\":\"Hue\"}", ApiHelper.GetFieldValue(items[0], "address"));
                // The ExecTriggerData passed in is filled with the token that was fetched and the
                // URL that was read.
                Assert.Equal("tok-1", triggerData.Token);
                Assert.Equal(server.Url + "items", triggerData.Url);
                Assert.Contains("Get success 2 items from api", logs);

                // A refused login stops the read with the server's answer.
                var error = Assert.Throws<Exception>(() => ApiHelper.GetData(null, null, null, server.Url + "items", server.Url + "token", null, null, "u", "x", "user", "pass", 0, 0, 0, "data.items", null,
                    (dict, rowIndex, columnDataManager) => dict, (msg, type) => { }));
                // The message carries the token request's status, which is 401 because the pass
                // 'x' is refused.
                Assert.Contains("Get api token fail: 401", error.Message);
            }
        }

        [Fact]
        public void ApiHelper_SendsARowAsJsonAndReportsAFailedAnswer()
        {
            using (var server = new ApiServer())
            {
                var logs = new List<string>();
                // Custom headers are key/value models. X-Api reaches the server as a header of its
                // own.
                var headers = new ObservableCollection<CustomApiHeaderModel>() { new CustomApiHeaderModel() { Key = "X-Api", Value = "k1" } };

                // With authentication on, the row is posted as JSON with a Basic header, and the
                // 200 answer makes Send return true.
                Assert.True(ApiHelper.Send(server.Url + "orders", null, headers, new Dictionary<string, object> { { "id", 5 }, { "name", "Ann" } }, "u", "p", "user", "pass", true, 0, 0, (msg, type) => logs.Add(msg)));
                // With authentication off and 'fail' in the body, the server answers 500. Send
                // returns false and logs one message. The log callback puts the message type first
                // so the test can check it.
                Assert.False(ApiHelper.Send(server.Url + "orders", null, null, new Dictionary<string, object> { { "name", "fail" } }, "u", "p", "user", "pass", false, 0, 0, (msg, type) => logs.Add(type + " " + msg)));

                // The dictionary is written in insertion order with no spaces.
                Assert.Equal("{\"id\":5,\"name\":\"Ann\"}", server.Orders[0]);
                // The record shows Basic credentials built as Base64 of 'u:p', the custom value
                // k1, and a JSON content type with a UTF-8 charset.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")) + "|k1|application/json; charset=utf-8", server.Headers[0]);
                // Without authentication no credentials are sent.
                Assert.StartsWith("|", server.Headers[1]);
                Assert.StartsWith("Error Send to api fail: 500", Assert.Single(logs));
            }
        }

        [Fact]
        public void ExcelHelper_ReadsBackTheRowsItExported()
        {
            string folder = TempFolder();
            // Both rows use the same keys in the same order, and those keys become the header
            // cells.
            var data = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Name", "Ann" }, { "Amount", 12.5 }, { "Created", new DateTime(2024, 3, 5, 10, 0, 0) } },
                new Dictionary<string, object> { { "Name", "Bob" }, { "Amount", 7 }, { "Created", null } }
            };
            var logs = new List<string>();

            // The file name is 'orders' with the extension from the '*.xlsx' pattern, and the
            // sheet is 'Data'. The last log line names the path that was written.
            string path = ExcelHelper.ExportFile(folder, "orders", "Data", "*.xlsx", 1, 0, true, null, false, data, (isError, msg) => logs.Add(msg));

            Assert.Equal(Path.Combine(folder, "orders.xlsx"), path);
            Assert.Equal("Export successful file: " + path, logs.Last());
            // Each header cell of sheet Data is returned as a row with a COLUMN_NAME field, in
            // sheet order.
            var columns = ExcelHelper.ReadColumns(path, "Data", 0, -1, -1, false);
            Assert.Equal(new[] { "Name", "Amount", "Created" }, columns.Rows.Cast<DataRow>().Select(x => x["COLUMN_NAME"].ToString()));

            var rows = new List<object[]>();
            var lines = new List<int>();
            // The keys are 1-based column numbers. The callback checks that column 3 maps to index
            // 2, the zero-based position of Created.
            var supportColumns = new Dictionary<int, ColumnImportInfo> { { 1, null }, { 2, null }, { 3, null } };
            // The callback receives the cell values, a process info object and the data line. Both
            // rows are read even though it returns null.
            ExcelHelper.ReadExcel(null, null, path, "Data", 0, new Dictionary<string, string>(), supportColumns, null,
                (row, processInfo, line, columnDataManager) =>
                {
                    rows.Add(row.CellValues);
                    lines.Add(line);
                    Assert.Equal(2, processInfo.SupportColumnsIndex[3]);
                    return null;
                }, -1, -1, -1, null, false);

            Assert.Equal(new object[] { "Ann", 12.5, new DateTime(2024, 3, 5, 10, 0, 0) }, rows[0]);
            // The integer 7 that was written reads back as the double 7.0, and the missing date
            // reads back as null.
            Assert.Equal(new object[] { "Bob", 7.0, null }, rows[1]);
            // Line numbers count data rows from zero, without the header.
            Assert.Equal(new[] { 0, 1 }, lines);
        }

        [Fact]
        public void ExcelHelper_ListsTheFolderFilesInNaturalOrder()
        {
            string folder = TempFolder();
            // The mixed case and the .csv file test both the ordering and the extension filter.
            foreach (var name in new[] { "b10.xlsx", "b2.xlsx", "a.csv", "B1.xlsx" })
            {
                File.WriteAllText(Path.Combine(folder, name), "");
            }

            // A file path inside the folder is passed in. Its folder comes back through the out
            // parameter, and the .xlsx files there are listed.
            var files = ExcelHelper.GetAllFileOnFolder(Path.Combine(folder, "b2.xlsx"), 0, 0, false, false, null, out string folderPath);

            Assert.Equal(folder, folderPath);
            // Natural order compares digit runs as numbers and ignores case, giving B1, b2, b10.
            // Plain string order would put b10 before b2.
            Assert.Equal(new[] { "B1.xlsx", "b2.xlsx", "b10.xlsx" }, files.Select(Path.GetFileName));
        }

        [Fact]
        public void CSVHelper_ExportsQuotedRowsThatItsColumnReaderSplitsBack()
        {
            string folder = TempFolder();
            // Both a header and a value contain a comma, so they must be quoted for the reader to
            // split them back correctly.
            var data = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Name, full", "Ann, Ltd" }, { "Amount", 12.5 }, { "Active", true } },
                new Dictionary<string, object> { { "Name, full", "Bob" }, { "Amount", 7 }, { "Active", false } }
            };
            var logs = new List<string>();

            string path = CSVHelper.ExportFile(folder, "orders", "*.csv", 0, 0, 0, true, false, false, data, (type, msg) => logs.Add(msg));

            Assert.Equal(Path.Combine(folder, "orders.csv"), path);
            Assert.Equal("Export successful file: " + path, logs.Last());
            // Every header is quoted and string values are quoted. Numbers and lower-case
            // true/false are written bare. Each line ends with CRLF, including the last.
            Assert.Equal("\"Name, full\",\"Amount\",\"Active\"\r\n\"Ann, Ltd\",12.5,true\r\n\"Bob\",7,false\r\n", File.ReadAllText(path));
            // The header row is split on commas outside quotes and the quotes are removed, so
            // 'Name, full' stays one column.
            var columns = CSVHelper.ReadColumns(path, "", 0, 0, -1, -1, false);
            Assert.Equal(new[] { "Name, full", "Amount", "Active" }, columns.Rows.Cast<DataRow>().Select(x => x["COLUMN_NAME"].ToString()));
        }
    }
}
