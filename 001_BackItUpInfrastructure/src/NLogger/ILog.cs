/*
 * Logging contract with debug, info, warn and error levels; each level takes a plain message, and
 * the Format variants build it from a composite format string and its arguments.
 */
using System;

namespace BackItUp.NLogger
{
    public interface ILog
    {
        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        /// <summary>
        /// Unlike the other levels, warn has no overload that takes an exception.
        /// </summary>
        void Warn(object message);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }
}
