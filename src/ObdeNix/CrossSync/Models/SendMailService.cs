using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// Sends the mail of a send-mail trigger through its SMTP server. Security 0 (the default,
    /// with smtp.gmail.com:587) sends over STARTTLS; any other value sends in plain text. The
    /// server is logged in to only when a user name is set. Attachments that do not exist are
    /// left out.
    /// </summary>
    public class SendMailService
    {
        public static SendMailService Instance = new SendMailService();

        /// <summary>
        /// Sends on a worker thread, so the sync does not wait for the mail server. The result goes
        /// to the query's log; a send-status script then runs with the data, whether the mail went
        /// out, and the error text.
        /// </summary>
        public Task SendAsync(TriggerModel.SendMailSetting setting, QueryViewModel query, QueryServiceInfomation queryService)
        {
            return Task.Run(() =>
            {
                var error = Send(setting);
                if (query != null)
                {
                    Report(setting, query, queryService, error);
                }
            });
        }

        /// <summary>
        /// Returns null when the server took the mail, else the error text.
        /// </summary>
        private static string Send(TriggerModel.SendMailSetting setting)
        {
            try
            {
                using (var message = new MailMessage())
                using (var client = new SmtpClient(setting.smpt, setting.port))
                {
                    message.From = new MailAddress(setting.from);
                    foreach (var to in setting.GetToMails())
                    {
                        message.To.Add(to);
                    }
                    message.Subject = setting.subject;
                    message.Body = setting.body;
                    if (setting.attachments != null)
                    {
                        foreach (var attachment in setting.attachments)
                        {
                            var path = attachment.FilePath?.Trim();
                            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                message.Attachments.Add(new Attachment(path));
                            }
                        }
                    }
                    client.EnableSsl = setting.security == 0;
                    if (!string.IsNullOrEmpty(setting.user))
                    {
                        client.Credentials = new NetworkCredential(setting.user, setting.pass);
                    }
                    client.Send(message);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
            }
        }

        private static void Report(TriggerModel.SendMailSetting setting, QueryViewModel query, QueryServiceInfomation queryService, string error)
        {
            if (error == null)
            {
                query.AddLog(LogItem.Success("Send mail to " + setting.to + " successful"));
            }
            else
            {
                query.AddLog(LogItem.Error("Send mail error: " + error));
            }
            if (string.IsNullOrWhiteSpace(setting.sendStatus))
            {
                return;
            }
            try
            {
                var data = setting.par != null && setting.par.Length > 0 ? setting.par[0] : null;
                CSharpScriptEngine.ExecuteMailStatus(setting.Id.ToString() + "_status", setting.sendStatus, queryService, new object[] { data, error == null, error ?? "" });
            }
            catch (Exception ex)
            {
                query.AddLog(LogItem.Error(ex));
            }
        }
    }
}
