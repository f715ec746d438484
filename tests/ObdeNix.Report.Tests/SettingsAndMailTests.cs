/*
 * Tests for stored settings, global script functions and outgoing mail. The settings test writes
 * an old-format file, checks that loading it yields connections named 'Default', then saves new
 * data and reads it back through a second GeneralSetting. GlobalFunctionModel.UpdateFunctions
 * derives method names and signatures from code text. The mail test runs a minimal SMTP receiver
 * on a loopback port and checks the recipients, subject, body and attachments that SendMailService
 * sends.
 */
using ObdeNix.CrossSync.Models;
using ObdeNix.Report.Models;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class SettingsAndMailTests
    {
        /// <summary>
        /// GeneralSetting keeps its file under %appdata%; the variable points at a folder of the
        /// test only while the setting object takes its path.
        /// </summary>
        private static GeneralSetting LoadGeneralSetting(string appData)
        {
            // The finally block puts the old value back even if the constructor throws.
            var old = Environment.GetEnvironmentVariable("appdata");
            Environment.SetEnvironmentVariable("appdata", appData);
            try
            {
                return new GeneralSetting();
            }
            finally
            {
                Environment.SetEnvironmentVariable("appdata", old);
            }
        }

        [Fact]
        public void GeneralSetting_SavesAndLoadsTheSettingsAndSeedsNamedConnectionsFromAnOldFile()
        {
            // A fresh appdata folder for each run. The settings file is placed in its
            // ObdeNixReport subfolder.
            var appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(appData, "ObdeNixReport"));
            // A file of an older version holds only the single SQL Server and Oracle connection.
            File.WriteAllText(Path.Combine(appData, "ObdeNixReport", "general.release.conf"),
                "{\"SQLServerName\":\"db1\",\"SQLDatabaseName\":\"sales\",\"SQLAuthentication\":true,\"SQLUserName\":\"sa\",\"SQLPassWord\":\"pw\",\"OracleServerAddress\":\"ora1\",\"OracleServiceName\":\"XE\"}");

            // The old file's flat SQL Server and Oracle fields each become one connection named
            // 'Default'.
            var setting = LoadGeneralSetting(appData);

            var sql = Assert.Single(setting.SettingData.SqlServers);
            Assert.Equal(new[] { "Default", "db1", "sales", "sa", "pw" }, new[] { sql.SqlServerConnectionName, sql.SQLServerName, sql.SQLDatabaseName, sql.SQLUserName, sql.SQLPassWord });
            Assert.True(sql.SQLAuthentication);
            var oracle = Assert.Single(setting.SettingData.OracleServers);
            Assert.Equal(new[] { "Default", "ora1", "XE" }, new[] { oracle.OracleServerConnectionName, oracle.OracleServerAddress, oracle.OracleServiceName });

            // Changes are made directly on SettingData and written by Save. The second
            // LoadGeneralSetting reads them back from the same file.
            var data = setting.SettingData;
            data.RunApiServer = true;
            data.ApiServerPort = 8085;
            data.UseSupervision = true;
            data.MongoDbBinPath = @"C:\mongo\bin";
            data.MySQLServers.Add(new MySQLSettingInfoModel() { MySQLConnectionName = "shop", MySQLAddress = "127.0.0.1", MySQLDatabaseName = "shop" });
            var group = new UserGroup() { Id = Guid.NewGuid(), Code = "ACC", Name = "Accounting" };
            data.UserGroups.Add(group);
            var user = new User() { Id = Guid.NewGuid(), Username = "anna", Password = "secret", GroupId = group.Id };
            data.Users.Add(user);
            data.ApiKeys.Add(new ApiKey() { Id = Guid.NewGuid(), Token = "tok", UserId = user.Id });
            var function = new GlobalFunctionModel() { Id = Guid.NewGuid().ToString(), Name = "Text", Code = "public static string Trim2(string s)\n{\n    return s.Trim();\n}" };
            // Functions is filled from the code before Save.
            function.UpdateFunctions();
            data.GlobalFunctions.Add(function);
            setting.Save();

            var loaded = LoadGeneralSetting(appData).SettingData;

            Assert.True(loaded.RunApiServer);
            Assert.Equal(8085, loaded.ApiServerPort);
            Assert.True(loaded.UseSupervision);
            Assert.Equal(@"C:\mongo\bin", loaded.MongoDbBinPath);
            Assert.Equal("Default", Assert.Single(loaded.SqlServers).SqlServerConnectionName);
            Assert.Equal("shop", Assert.Single(loaded.MySQLServers).MySQLConnectionName);
            Assert.Equal(group.Id, Assert.Single(loaded.UserGroups).Id);
            // The ids of the user, its group and its key still link them after loading.
            var loadedUser = loaded.Users.Find(x => x.Username == "anna" && x.Password == "secret");
            Assert.Equal(group.Id, loadedUser.GroupId);
            Assert.Equal(user.Id, loaded.ApiKeys.Find(x => x.Token == "tok").UserId);
            // The script engine finds a global function by the names stored with it.
            Assert.Equal(new[] { "Trim2" }, Assert.Single(loaded.GlobalFunctions).Functions);
        }

        [Fact]
        public void GlobalFunctionModel_ListsDeclaredMethodsOnlyAndEachDeclarationOfAnOverload()
        {
            // There are two Pad overloads, one of which calls Pad inside its body, and Split2 has
            // no public modifier. The call inside the body must not count as a declaration.
            var function = new GlobalFunctionModel()
            {
                Code = "public static string Pad(string s, int n)\n{\n    if (s == null)\n        return Pad(\"\", n);\n    return s.PadLeft(n);\n}\n" +
                    "public static string Pad(int v) { return v.ToString(); }\n" +
                    "static List<string> Split2(string s)\n{\n    return new List<string>(s.Split(','));\n}"
            };

            function.UpdateFunctions();

            // Functions lists each name once. DisplayFunctions lists one entry per declaration,
            // with its parameter list.
            Assert.Equal(new[] { "Pad", "Split2" }, function.Functions);
            // An overloaded name makes the counts differ, which the settings screen refuses.
            Assert.Equal(new[] { "Pad(string s, int n)", "Pad(int v)", "Split2(string s)" }, function.DisplayFunctions);
        }

        /// <summary>
        /// Speaks enough SMTP to take one message, and returns the commands and the message text.
        /// </summary>
        private static async Task<string> ReceiveOneMail(TcpListener listener)
        {
            // One client is accepted and greeted with 220. Every command gets 250 OK except DATA
            // and QUIT. All command lines and message lines are collected.
            using (var client = await listener.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                var received = new StringBuilder();
                writer.WriteLine("220 localhost SMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    received.AppendLine(line);
                    // After DATA, lines are collected until the lone '.' that ends the message.
                    // The dot itself is not kept.
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("354 End data with .");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            received.AppendLine(line);
                        }
                        writer.WriteLine("250 Queued");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("221 Bye");
                        // QUIT ends the exchange, and the using blocks then close the connection.
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 OK");
                    }
                }
                return received.ToString();
            }
        }

        [Fact]
        public async Task SendMailService_SendsTheTriggerMailWithTheFilesOfItsFolderAndTheExportFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var folderFile = Path.Combine(folder, "stock.pdf");
            File.WriteAllBytes(folderFile, new byte[] { 37, 80, 68, 70, 45, 1, 2, 3 });
            var exportFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(exportFile, new byte[] { 9, 8, 7 });
            // Port 0 gives a free loopback port, and the mail settings read it from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // ToMails mixes commas, a newline and an entry with no @. Only the two valid addresses
            // may become recipients.
            var mail = new TriggerModel.TriggerSendMailModel(null)
            {
                FromMail = "sync@example.com",
                ToMails = "anna@example.com,\nnot a mail, ben@example.com",
                SMTPServer = "127.0.0.1",
                MailPort = ((IPEndPoint)listener.LocalEndpoint).Port,
                Security = 1,
                AttachmentExportFile = true
            };
            // One attachment entry names the folder and the other a file that does not exist. The
            // folder's file must be sent and the missing one left out.
            mail.AttachmentFiles.Add(new AttachmentFile(folder, false));
            mail.AttachmentFiles.Add(new AttachmentFile(Path.Combine(folder, "missing.pdf"), true));
            // The receiver starts before the send, so the connection is accepted while SendAsync
            // runs.
            var receiving = ReceiveOneMail(listener);

            // The subject, the body, the recipients and the export file are passed here.
            // AttachmentExportFile adds the export file as an attachment.
            await SendMailService.Instance.SendAsync(mail.ToSetting(Guid.NewGuid(), "Stock report", "Stock is low", mail.ToMails, exportFile, null, "", ""), null, null);

            var received = await receiving;
            listener.Stop();
            Assert.Contains("MAIL FROM:<sync@example.com>", received);
            Assert.Contains("RCPT TO:<anna@example.com>", received);
            Assert.Contains("RCPT TO:<ben@example.com>", received);
            Assert.DoesNotContain("not a mail", received);
            Assert.Contains("Subject: Stock report", received);
            Assert.Contains("Stock is low", received);
            // Attachments are found by the Base64 of their bytes, which is the form they take in
            // the message.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(folderFile)), received);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(exportFile)), received);
            Assert.DoesNotContain("missing.pdf", received);
        }
    }
}
