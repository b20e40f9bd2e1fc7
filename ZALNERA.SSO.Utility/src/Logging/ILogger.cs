/*
 * Logging contract implemented by LogManager's Trace-based logger, with an Error overload that
 * also records an exception.
 */
using System;

namespace ZALNERA.SSO.Utility.Logging
{
    /// <summary>
    /// 日志记录接口
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }
}
