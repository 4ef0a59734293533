// Stand-in for the maker's VALRELIO.Runtime.Common.Logging: every log line goes to standard error.
using System;

namespace VALRELIO.Runtime.Common.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Information = Info,
        Warn,
        Warning = Warn,
        Error,
        Fatal
    }

    public delegate void LogMessageFormatter(string format, params object[] args);

    public interface IGTPLog
    {
        void WriteExceptionLog(Exception exception, string message);
        void WriteExceptionLog(Exception exception, Action<LogMessageFormatter> message);
        void WriteTraceLog(LogLevel level, string message);
        void WriteTraceLog(LogLevel level, Action<LogMessageFormatter> message);
        void WriteSystemLog(LogLevel level, string message);
        void WriteSystemLog(LogLevel level, Action<LogMessageFormatter> message);
    }

    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger(Type type)
        {
            return new StandardErrorLog(type.FullName);
        }

        public static IGTPLog GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }
    }

    internal class StandardErrorLog : IGTPLog
    {
        private readonly string _name;

        public StandardErrorLog(string name)
        {
            _name = name;
        }

        private static string Format(Action<LogMessageFormatter> message)
        {
            string text = null;
            message((format, args) => text = string.Format(format, args));
            return text;
        }

        private void Write(string kind, object level, string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}: {4}", DateTime.Now, kind, level, _name, message);
        }

        public void WriteExceptionLog(Exception exception, string message)
        {
            Write("exception", LogLevel.Error, message + Environment.NewLine + exception);
        }

        public void WriteExceptionLog(Exception exception, Action<LogMessageFormatter> message)
        {
            WriteExceptionLog(exception, Format(message));
        }

        public void WriteTraceLog(LogLevel level, string message)
        {
            Write("trace", level, message);
        }

        public void WriteTraceLog(LogLevel level, Action<LogMessageFormatter> message)
        {
            WriteTraceLog(level, Format(message));
        }

        public void WriteSystemLog(LogLevel level, string message)
        {
            Write("system", level, message);
        }

        public void WriteSystemLog(LogLevel level, Action<LogMessageFormatter> message)
        {
            WriteSystemLog(level, Format(message));
        }
    }
}
