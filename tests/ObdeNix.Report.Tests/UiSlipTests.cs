/*
 * Checks that QueryModelUI.IsAuthen admits a request carrying an API key only once the group of
 * that key's user is ticked. The test adds a group, a user and a forever key to the shared
 * GeneralSetting lists. It then gets a real HttpListenerContext from a loopback request and calls
 * IsAuthen twice, before and after ticking the group. The finally block removes the added entries
 * again.
 */
using ObdeNix.Report.Models;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static SQLServer2MongoDb.WebServer.Route;

namespace ObdeNix.Report.Tests
{
    public class UiSlipTests
    {
        [Fact]
        public void QueryModel_LetsAnApiKeyInOnlyWhenItsUsersGroupIsTicked()
        {
            var setting = GeneralSetting.Instance.SettingData;
            var group = new UserGroup() { Id = Guid.NewGuid(), Code = "ACC", Name = "Accounting" };
            var user = new User() { Id = Guid.NewGuid(), Username = "anna", Password = "secret", GroupId = group.Id };
            var key = new ApiKey() { Id = Guid.NewGuid(), Token = Guid.NewGuid().ToString("N"), UserId = user.Id, IsForever = true };
            setting.UserGroups.Add(group);
            setting.Users.Add(user);
            setting.ApiKeys.Add(key);

            // Binding to port 0 makes the OS assign an unused port, and stopping the TcpListener
            // frees that port for the HttpListener.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                // The request runs on another task because GetContext blocks until a request
                // arrives, and any WebException is swallowed so that task always ends quietly.
                var request = Task.Run(() => { try { new WebClient().DownloadString($"http://127.0.0.1:{port}/r/view"); } catch (WebException) { } });
                var context = listener.GetContext();
                var data = new Dictionary<string, RequestDataContent>() { { "api_key", new RequestDataContent(key.Token) } };
                var query = new QueryModelUI() { Authentication = true };
                // The group stands in the list but is not ticked.
                var selection = new SelectUserGroup(group);
                query.SelectUserGroups.Add(selection);

                // With Authentication on and the group listed but unselected, the key's user is
                // refused with this message.
                Assert.False(query.IsAuthen(data, context, out string msg));
                Assert.Equal("No viewing permission", msg);

                selection.IsSelected = true;
                Assert.True(query.IsAuthen(data, context, out msg));

                // Closing the response ends the client's download, so Wait can return.
                context.Response.Close();
                request.Wait();
            }
            finally
            {
                listener.Close();
                // The settings object is shared, so its lists are restored for other tests.
                setting.UserGroups.Remove(group);
                setting.Users.Remove(user);
                setting.ApiKeys.Remove(key);
            }
        }
    }
}
