using BackItUp;
using NorveTor.Event;
using NorveTor.Models;

using System;
using System.Collections.Generic;

using Alphaleonis.Win32.Filesystem;
using NLogHelper = BackItUp.NLogger.LogHelper;

namespace NorveTor.Indexing
{
    /// <summary>
    /// Base for an indexing job. Derived tasks supply file watching and set Job, Paths, Filters and
    /// FileChanged; State, Callback and WatchingCallback stay publicly settable.
    /// </summary>
    public abstract class IndexingTask
    {
        protected IndexingTask() { }

        public Job Job { get; protected set; }

        /// <summary>
        /// Derived tasks decide how a file opened outside the watched paths gets watched.
        /// </summary>
        public abstract void WatchOutsideOpenedFile(string fullName);

        public IndexingState State { get; set; }

        public Exception Exception { get; protected set; }

        /// <summary>
        /// after taks compeleted invoker this callback
        /// </summary>
        public IndexingTaskCallback Callback { get; set; }

        /// <summary>
        /// When file changed invoke this callback
        /// </summary>
        public IndexingTaskWatchingCallback WatchingCallback { get; set; }

        public List<string> Paths { get; protected set; }

        /// <summary>
        /// Filter values are untyped, so each derived task interprets them.
        /// </summary>
        public Dictionary<string, object> Filters { get; protected set; }

        /// <summary>
        /// When file Changed invoke this event
        /// </summary>
        public FileChangedEvent FileChanged { get; protected set; }
    }
}
