/*
 * Exercises shared helpers against the real file system, processes and network rather than mocks.
 * LogWriter must append to a dated file under logs, and ReportFileHelper must return a saved file
 * from its key alone. ProcessHelper must start, find and kill a copied executable by name and
 * folder. Global must start its web server only when the setting is on. The tests share on-disk
 * folders and the GeneralSetting instance, whose port and flag the last test changes.
 */
using ObdeNix.Common.Helpers;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Settings;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class BaseTests
    {
        [Fact]
        public void LogWriter_AppendsTheLineToTodaysFileUnderLogs()
        {
            // The Guid makes the line unique, so Contains cannot match an entry left by an earlier
            // run in the same day's file.
            var text = "started " + Guid.NewGuid();

            LogWriter.WriteLogToFile(LogTypeEnum.Error, text);

            // The expected path is rebuilt from the local date as yyyy_MM_dd. The assertion
            // expects the type name, " - ", the text and a newline.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy_MM_dd") + ".txt");
            Assert.Contains("Error - " + text + Environment.NewLine, File.ReadAllText(file));
        }

        [Fact]
        public void ReportFileHelper_FindsASavedFileByItsKeyOnly()
        {
            var queryId = Guid.NewGuid();
            var data = new byte[] { 37, 80, 68, 70, 1, 2, 3 };

            // Only the returned key goes to TryGetFile, which must yield both the query id and the
            // full path from it.
            var key = ReportFileHelper.Save(queryId, data);

            Assert.True(ReportFileHelper.TryGetFile(key, out var foundId, out var fileName));
            Assert.Equal(queryId, foundId);
            Assert.Equal(data, File.ReadAllBytes(fileName));
            Assert.Equal(ReportFileHelper.DirectoryPath, Path.GetDirectoryName(fileName));
            // A key never saved, or one that names no report, finds nothing.
            Assert.False(ReportFileHelper.TryGetFile(Guid.NewGuid() + "_x.pdf", out _, out _));
            Assert.False(ReportFileHelper.TryGetFile("report.pdf", out _, out _));
        }

        [Fact]
        public void ProcessHelper_StartsFindsAndKillsAProcessByNameAndFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var name = "obsleep" + new Random().Next(1000, 9999);
            // The random name keeps the process name unique, and the "30" passed below keeps sleep
            // alive long enough to be found.
            File.Copy("/bin/sleep", Path.Combine(folder, name + ".exe"));

            ProcessHelper.StartProcess(name, folder, "30", runAsAdmin: false, forceStopIfRunningOrRunningAsAdmin: false, noWindow: true);
            // Polls up to 50 times at 100 ms, about five seconds, for the started process to show
            // up.
            for (var i = 0; i < 50 && !ProcessHelper.IsProcessRunning(name, folder, false); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(ProcessHelper.IsProcessRunning(name, folder, false));
            // The same name in the parent temp folder must not match, so the lookup goes by folder
            // as well as by name.
            Assert.False(ProcessHelper.IsProcessRunning(name, Path.GetTempPath(), false));
            ProcessHelper.KillProcess(name, folder, true);
            Assert.False(ProcessHelper.IsProcessRunning(name, folder, false));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Global_StartsTheWebServerOnlyWhenTheSettingsTurnItOn()
        {
            // Port 0 lets the system pick a free port, and stopping the listener hands that port
            // to the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var setting = GeneralSetting.Instance.SettingData;
            setting.ApiServerPort = port;
            try
            {
                setting.RunApiServer = false;
                Global.StartWebServer();
                // With RunApiServer false nothing listens, so the connection is refused and throws
                // SocketException.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));

                setting.RunApiServer = true;
                Global.StartWebServer();
                // Only the connection is checked: under Mono a request would reach Route, whose
                // report types cannot load without WPF.
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    Assert.True(client.Connected);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the listener is not left open for other
                // tests.
                Global.StopWebServer();
            }
        }
    }
}
