using SQLServer2MongoDb.Base.Enum;
using System;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// One line of a report's log. The factories take a format and its arguments as
    /// string.Format does; without arguments the text is taken as it is, braces included. The
    /// NorTime lines are part of a summary and carry no time.
    /// </summary>
    public class LogItem
    {
        public string Time { get; set; }

        public string Content { get; set; }

        public LogTypeEnum LogType { get; set; }

        public LogColorEnum LogColor { get; set; }

        public LogItem()
        {
        }

        public LogItem(LogItem src)
        {
            Time = src.Time;
            Content = src.Content;
            LogType = src.LogType;
            LogColor = src.LogColor;
        }

        private static LogItem Make(LogTypeEnum type, LogColorEnum color, bool withTime, string format, object[] args)
        {
            return new LogItem()
            {
                Time = withTime ? DateTime.Now.ToString("HH:mm:ss") : "",
                Content = args == null || args.Length == 0 ? format : string.Format(format, args),
                LogType = type,
                LogColor = color
            };
        }

        public static LogItem Normal(string format, params object[] args) => Make(LogTypeEnum.Info, LogColorEnum.Normal, true, format, args);

        public static LogItem Info(string format, params object[] args) => Make(LogTypeEnum.Info, LogColorEnum.Info, true, format, args);

        public static LogItem Success(string format, params object[] args) => Make(LogTypeEnum.Success, LogColorEnum.Success, true, format, args);

        public static LogItem Warning(string format, params object[] args) => Make(LogTypeEnum.Info, LogColorEnum.Warning, true, format, args);

        public static LogItem Error(string format, params object[] args) => Make(LogTypeEnum.Error, LogColorEnum.Error, true, format, args);

        public static LogItem Error(Exception ex, string msg = null) => Make(LogTypeEnum.Error, LogColorEnum.Error, true, (msg == null ? "" : msg + ": ") + ex.Message, null);

        public static LogItem NorTimeNormal(string format, params object[] args) => Make(LogTypeEnum.Info, LogColorEnum.Normal, false, format, args);

        public static LogItem NorTimeError(string format, params object[] args) => Make(LogTypeEnum.Info, LogColorEnum.Error, false, format, args);

        public static LogItem Log(string content, LogTypeEnum type) => Make(type, type == LogTypeEnum.Error ? LogColorEnum.Error : type == LogTypeEnum.Success ? LogColorEnum.Success : LogColorEnum.Info, true, content, null);

        public static LogItem Log(string content, bool isError) => isError ? Make(LogTypeEnum.Error, LogColorEnum.Error, true, content, null) : Normal(content);

        public static LogItem Separator() => Make(LogTypeEnum.Info, LogColorEnum.Normal, false, new string('-', 60), null);

        public static LogItem SeparatorColor() => Make(LogTypeEnum.Info, LogColorEnum.Info, false, new string('=', 60), null);

        /// <summary>
        /// An empty line that is never shown; adding it to a report flushes the lines held back
        /// while its tab was hidden.
        /// </summary>
        public static LogItem TriggerLoadLog() => new LogItem() { LogColor = LogColorEnum.Empty };
    }
}
