/*
 * Hands out one file-backed logger per name, and each logger appends its lines to a file of that
 * name in the log folder. GetLogger creates a logger the first time a name is asked for and caches
 * it, so every later call with that name gets the same instance. Each logger formats a line with
 * time, thread id, level and name, then appends it under a lock that all loggers share, so appends
 * in this process run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Utilities.Common;

namespace BackItUp.NLogger
{
    public static class LogManager
    {
        /// <summary>
        /// Cache of loggers by name, also used as GetLogger's lock, so two threads asking for a new
        /// name at once cannot create two loggers.
        /// </summary>
        private static readonly Dictionary<string, ILog> loggers = new Dictionary<string, ILog>();

        public static ILog DefaultLogger
        {
            get { return GetLogger("Default"); }
        }

        /// <summary>
        /// The lookup uses the dictionary's default ordinal, case-sensitive comparison, so "UI" and
        /// "ui" give two separate loggers.
        /// </summary>
        public static ILog GetLogger(string name)
        {
            lock (loggers)
            {
                ILog logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new FileLogger(name);
                    loggers[name] = logger;
                }
                return logger;
            }
        }

        /// <summary>
        /// Appends one line a message to &lt;LogFolder&gt;/&lt;name&gt;.log; a failed write is dropped.
        /// </summary>
        private class FileLogger : ILog
        {
            /// <summary>
            /// Static, so one lock covers every FileLogger: writes to all log files are serialized,
            /// not just writes to the same file.
            /// </summary>
            private static readonly object fileLock = new object();
            private readonly string name;

            public FileLogger(string name)
            {
                this.name = name;
            }

            private void Write(string level, object message, Exception exception)
            {
                // Layout is local time with milliseconds, thread id in brackets, level, logger
                // name, then the message; an exception's text follows on a new line, so that entry
                // spans several lines.
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}: {4}{5}", DateTime.Now,
                    Thread.CurrentThread.ManagedThreadId, level, name, message,
                    exception == null ? string.Empty : Environment.NewLine + exception);
                // A write that fails with an I/O or access error (locked file, missing folder,
                // denied access) is dropped, so those errors never reach the caller; other
                // exception types still propagate.
                try
                {
                    lock (fileLock)
                    {
                        // AppendAllText opens, appends and closes the file on each call and
                        // creates it when absent, so no handle is held between lines.
                        File.AppendAllText(Path.Combine(FolderDefine.LogFolder, name + ".log"), line + Environment.NewLine);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            private void WriteFormat(string level, string format, object[] args)
            {
                string message;
                try
                {
                    // If the placeholders and arguments do not match, the raw format is logged
                    // with the arguments after it: "copied {0} of {1}" with args [3] gives "copied
                    // {0} of {1} 3".
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                    message = format + " " + string.Join(" ", args ?? new object[0]);
                }
                Write(level, message, null);
            }

            /// <summary>
            /// No level filter is applied, so every call at every level, debug included, reaches
            /// Write.
            /// </summary>
            public void Debug(object message) { Write("DEBUG", message, null); }
            public void Debug(object message, Exception exception) { Write("DEBUG", message, exception); }
            public void DebugFormat(string format, params object[] args) { WriteFormat("DEBUG", format, args); }
            public void Info(object message) { Write("INFO", message, null); }
            public void Info(object message, Exception exception) { Write("INFO", message, exception); }
            public void InfoFormat(string format, params object[] args) { WriteFormat("INFO", format, args); }
            public void Warn(object message) { Write("WARN", message, null); }
            public void WarnFormat(string format, params object[] args) { WriteFormat("WARN", format, args); }
            public void Error(object message) { Write("ERROR", message, null); }
            public void Error(object message, Exception exception) { Write("ERROR", message, exception); }
            public void ErrorFormat(string format, params object[] args) { WriteFormat("ERROR", format, args); }
        }
    }
}
