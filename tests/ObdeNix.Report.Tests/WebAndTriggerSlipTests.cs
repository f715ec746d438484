/*
 * Exercises the web layer and two report helpers: form and multipart parsing in Route, the PDF
 * download headers of SimpleHttpServer, type suffixes on SQL parameters, and API trigger
 * preprocessing. The HTTP tests receive real requests on a loopback port chosen by FreePort, with
 * the client running on a separate task because GetContext blocks. Private static members are
 * reached through reflection.
 */
using ObdeNix.CrossSync.Models;
using ObdeNix.Report.Services;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.WebServer;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class WebAndTriggerSlipTests
    {
        /// <summary>
        /// Binds to port 0 so the OS assigns an unused port, then releases it and returns its
        /// number.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Posts body to a loopback listener and returns what Route.GetRequestData reads from it.
        private static Dictionary<string, Route.RequestDataContent> Post(string contentType, byte[] body)
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // The upload runs on its own task, with the content type under test set as its
                // header.
                var send = Task.Run(() =>
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = contentType;
                        client.UploadData("http://127.0.0.1:" + port + "/x/view", "POST", body);
                    }
                });
                var context = listener.GetContext();
                var data = Route.GetRequestData(context);
                context.Response.Close();
                // The wait is capped at ten seconds, and its result is not checked.
                send.Wait(10000);
                return data;
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void FormBody_ValuesAreUrlDecoded()
        {
            // Traced: '+' becomes a space, %40 becomes '@' and %3D%3D becomes "==". Because "ab=="
            // comes out whole, the encoded '=' signs were not taken as separators.
            var data = Post("application/x-www-form-urlencoded", Encoding.ASCII.GetBytes("user=ann+lee&pass=p%40ss&key=ab%3D%3D"));

            Assert.Equal("ann lee", data["user"].ToString());
            Assert.Equal("p@ss", data["pass"].ToString());
            Assert.Equal("ab==", data["key"].ToString());
        }

        [Fact]
        public void Multipart_QuotedBoundaryAndNonAsciiFileName_GiveTheExactPartData()
        {
            // The boundary is given in quotes, and the expected result "b1" shows they are
            // stripped.
            var boundary = typeof(Route).GetMethod("GetBoundaryFromContentType", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("b1", boundary.Invoke(null, new object[] { "multipart/form-data;boundary=\"b1\"" }));

            // The section opens with the CRLF that follows a boundary line, and start = 2 skips
            // it. The non-ASCII file name takes more than one byte per character in UTF-8, so
            // every offset must count bytes.
            var section = Encoding.UTF8.GetBytes("\r\nContent-Disposition: form-data; name=\"doc\"; filename=\"báo cáo.txt\"\r\n\r\nhello");
            var start = 2;
            // Besides returning the field name, start is moved by ref past the part headers and
            // the blank line, so the bytes left are exactly "hello".
            Assert.Equal("doc", Route.GetFieldNameFromSection(section, ref start));
            Assert.Equal("hello", Encoding.UTF8.GetString(section, start, section.Length - start));
        }

        private class DownloadServer : SimpleHttpServer
        {
            protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
            {
                // Every request gets the same PDF bytes, whatever its path.
                return FQHttpResponse.DownloadPDF(Encoding.ASCII.GetBytes("%PDF-1.4"), "Sales report.pdf", new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));
            }
        }

        [Fact]
        public void DownloadPdf_SendsFileNameAndLastModified()
        {
            var port = FreePort();
            var server = new DownloadServer();
            server.Start(port);
            try
            {
                using (var client = new WebClient())
                {
                    var bytes = client.DownloadData("http://127.0.0.1:" + port + "/r/download");
                    Assert.Equal("%PDF-1.4", Encoding.ASCII.GetString(bytes));
                    // The file name is sent in filename* form with a UTF-8 charset, and its space
                    // is percent-encoded as %20.
                    Assert.Equal("attachment; filename*=UTF-8''Sales%20report.pdf", client.ResponseHeaders["Content-Disposition"]);
                    Assert.NotNull(client.ResponseHeaders["Last-Modified"]);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SqlParameterWithType_InsideBrackets_KeepsTheBracketAndConverts()
        {
            // The args array holds the parameter name, the value, the slot that receives the bare
            // name, and the SQL text. Reflection copies the by-ref outputs back into this array.
            var parse = typeof(ReportService).GetMethod("ParseSqlValue", BindingFlags.NonPublic | BindingFlags.Static);
            var args = new object[] { "@d", new Route.RequestDataContent("2024-05-01 10:20"), null, "SELECT a FROM t WHERE (b = @d|date)" };

            var value = parse.Invoke(null, args);

            // The "|date" suffix turns the value into a date with the time dropped. It is removed
            // from the SQL text, but the closing bracket after it stays.
            Assert.Equal(new DateTime(2024, 5, 1), value);
            Assert.Equal("@d", args[2]);
            Assert.Equal("SELECT a FROM t WHERE (b = @d)", args[3]);
        }

        [Fact]
        public void ApiTrigger_BodyUsingItems_GetsTheRows()
        {
            var trigger = new TriggerModel.TriggerInfoModel(false) { TriggerType = TriggerTypeEnum.API, TriggerTime = 4 };
            var api = new TriggerModel.TriggerAPIModel(null) { Body = "return data.items.Count.ToString();" };
            var rows = new List<SimpleColumnData[]> { new[] { new SimpleColumnData("id", "id", 1, 1, false) } };

            // Traced: the one row passed in comes back as a single entry in the "items" list,
            // which the Body's data.items refers to.
            var data = (IDictionary<string, object>)api.Prepoprocess2(trigger, null, rows, null, null);

            Assert.True(data.ContainsKey("items"));
            Assert.Single((List<object>)data["items"]);
        }
    }
}
