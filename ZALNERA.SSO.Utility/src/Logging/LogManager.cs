/*
 * Hands out loggers that write one formatted line per call to System.Diagnostics.Trace, so output
 * goes to whatever Trace listeners the application configures.
 */
using System;
using System.Diagnostics;

namespace ZALNERA.SSO.Utility.Logging
{
    /// <summary>
    /// 日志管理器，日志写入 System.Diagnostics.Trace 的监听器
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// 获取指定类型的日志记录器
        /// </summary>
        /// <param name="type">记录日志的类型</param>
        /// <returns></returns>
        public static ILogger GetLogger(Type type)
        {
            // A new logger is built on each call. It holds only the type's full name, which
            // appears in every line.
            return new TraceLogger(type.FullName);
        }

        private class TraceLogger : ILogger
        {
            private readonly string _name;

            public TraceLogger(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Write("DEBUG", message);
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            public void Error(string message, Exception exception)
            {
                // The exception is appended on its own line in its ToString form, which includes
                // the type, message and stack trace.
                Write("ERROR", message + Environment.NewLine + exception);
            }

            private void Write(string level, string message)
            {
                // Each line holds the local timestamp, the level, the logger name, a dash, then
                // the message.
                Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} - {3}", DateTime.Now, level, _name, message));
            }
        }
    }
}
