using SQLServer2MongoDb.Base.Enum;
using System;
using System.IO;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Writes the application log: one file a day, logs\yyyy_MM_dd.txt beside the exe, one line
    /// "HH:mm:ss - Type - text" a call. Write errors are swallowed.
    /// </summary>
    public static class LogWriter
    {
        private static readonly object _lock = new object();

        public static void WriteLogToFile(LogTypeEnum type, string text)
        {
            try
            {
                var now = DateTime.Now;
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(dir, now.ToString("yyyy_MM_dd") + ".txt"), now.ToString("HH:mm:ss") + " - " + type + " - " + text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
