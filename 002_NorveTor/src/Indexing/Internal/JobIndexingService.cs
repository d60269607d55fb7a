/*
 * Per task, AddTask registers a TaskWatch, starts watchers, then scans on the thread pool. A scan
 * builds the whole entry list in memory, replaces that task's rows in the database under _dbLock,
 * and then reports each entry to the task's callback outside the lock. Watcher events are stored
 * in the database and restart the task's one-shot idle timer. Close stops every watch and then
 * closes the database. After that, queries return empty or false results because of the null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackItUp.NLogger;
using NorveTor.Database;
using NorveTor.Error;
using NorveTor.Native;
using NorveTor.Models;
using Utilities.Common;

namespace NorveTor.Indexing.Internal
{
    /// <summary>
    /// The indexing service of backup and sync jobs: it scans each task's source paths in the
    /// background into one JobIndexingNativeDatabase, reports every entry and the end (or an
    /// error) to the task, and keeps the index live with file-system watchers. All database use
    /// is serialised by one lock.
    /// </summary>
    internal class JobIndexingService : IndexingService
    {
        /// <summary>
        /// Milliseconds of quiet after the last change before OnFileWatchingIdle fires.
        /// </summary>
        private const int WatchingIdleDelay = 3000;
        /// <summary>
        /// Milliseconds between attempts to open a file held by another program.
        /// </summary>
        private const int OutsideFilePollInterval = 2000;

        /// <summary>
        /// Guards _database and every call on it. _tasks has its own lock, and Close takes the two
        /// one after the other, never nested.
        /// </summary>
        private readonly object _dbLock = new object();
        private readonly Dictionary<JobIndexingTask, TaskWatch> _tasks = new Dictionary<JobIndexingTask, TaskWatch>();
        private JobIndexingNativeDatabase _database;
        /// <summary>
        /// Shared by all tasks and written without a lock, so it reflects whichever scan finished
        /// last.
        /// </summary>
        private ErrorCode _lastErrorCode = ErrorCode.ErrorOK;
        private string _lastErrorPath = string.Empty;

        /// <summary>The watchers of one task and the timer that reports a quiet period.</summary>
        private class TaskWatch
        {
            public readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();
            public Timer IdleTimer;
        }

        public override bool Open(string directoryPath)
        {
            lock (_dbLock)
            {
                _database = new JobIndexingNativeDatabase(directoryPath, "JobIndexing");
                SqliteError error = _database.Open();
                LogHelper.IndexLogger.InfoFormat("JobIndexingService Open {0}: {1}", directoryPath, error);
                // Returns true only when the database reports SQLITE_OK.
                return error == SqliteError.SQLITE_OK;
            }
        }

        public override void Close()
        {
            // Watchers are stopped before the database closes, so late change events find
            // _database null.
            lock (_tasks)
            {
                foreach (TaskWatch watch in _tasks.Values)
                {
                    StopWatching(watch);
                }
                _tasks.Clear();
            }
            lock (_dbLock)
            {
                if (_database != null)
                {
                    _database.Close();
                    _database = null;
                }
            }
        }

        public override IndexingTask NewTask(Job job)
        {
            return new JobIndexingTask(this, job);
        }

        public override bool AddTask(IndexingTask task)
        {
            var jobTask = task as JobIndexingTask;
            if (jobTask == null)
            {
                return false;
            }
            var watch = new TaskWatch();
            lock (_tasks)
            {
                _tasks[jobTask] = watch;
            }
            // The status is set to Normal before watching starts, because OnFileSystemChanged
            // drops events in any other state. Watchers start before the scan, so changes made
            // during it are still recorded.
            jobTask.ScanningStatus = ScanningState.Normal;
            StartWatching(jobTask, watch);
            ScanAsync(jobTask);
            return true;
        }

        public override bool RemoveTask(IndexingTask task)
        {
            var jobTask = task as JobIndexingTask;
            TaskWatch watch;
            lock (_tasks)
            {
                if (jobTask == null || !_tasks.TryGetValue(jobTask, out watch))
                {
                    return false;
                }
                _tasks.Remove(jobTask);
            }
            // TaskRemoved silences this task's change handler and ends any WatchOutsideOpenedFile
            // loop at its next check.
            jobTask.ScanningStatus = ScanningState.TaskRemoved;
            StopWatching(watch);
            return true;
        }

        public override bool ForceScanTask(IndexingTask task)
        {
            var jobTask = task as JobIndexingTask;
            if (jobTask == null)
            {
                return false;
            }
            // Scans whatever task is given, whether or not it was registered with AddTask.
            ScanAsync(jobTask);
            return true;
        }

        public override List<IndexingFile> GetFiles(IndexingTask task, bool includeFolders = false)
        {
            bool isCancelled = false;
            // Passes a local flag that nothing sets, so the query cannot be cancelled.
            return GetFiles(task, ref isCancelled, includeFolders);
        }

        public override List<IndexingFile> GetFiles(IndexingTask task, ref bool isCancelled, bool includeFolders = false)
        {
            lock (_dbLock)
            {
                return _database == null ? new List<IndexingFile>() : _database.GetFiles(task, ref isCancelled, includeFolders);
            }
        }

        public override bool GetIndexedFiles(IndexingTask task, FileFoundCallback fileFoundCallback)
        {
            lock (_dbLock)
            {
                return _database != null && _database.GetIndexedFiles(task, fileFoundCallback);
            }
        }

        /// <summary>The result of the last scan: a missing source with its path, or ErrorOK.</summary>
        public override ErrorCode GetLastErrorCode(ref string extraMsg)
        {
            extraMsg = _lastErrorPath;
            return _lastErrorCode;
        }

        /// <summary>Polls until the file can be opened alone, then tells the task it was closed.</summary>
        internal void WatchOutsideOpenedFile(JobIndexingTask task, string fullName)
        {
            Task.Run(async () =>
            {
                while (task.ScanningStatus != ScanningState.TaskRemoved)
                {
                    try
                    {
                        // The exclusive open succeeds only once no other opener conflicts, and
                        // that success is taken to mean the file was closed.
                        using (new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                        }
                        task.OnFileOutsideClosed(fullName);
                        return;
                    }
                    catch (FileNotFoundException)
                    {
                        // A file that has disappeared ends the watch without a notice.
                        return;
                    }
                    catch (IOException)
                    {
                        await Task.Delay(OutsideFilePollInterval);
                    }
                }
            });
        }

        #region scanning

        private void ScanAsync(JobIndexingTask task)
        {
            // Started is set on the caller's thread, before the background scan begins.
            task.SetState(IndexingState.Started);
            Task.Run(() => Scan(task));
        }

        /// <summary>Re-reads the task's paths from disk into the index.</summary>
        private void Scan(JobIndexingTask task)
        {
            try
            {
                // Any missing path aborts the whole scan before the index is touched. The reported
                // path loses its trailing separator, so "/data/src/" becomes "/data/src".
                string missingPath = task.Paths.FirstOrDefault(p => !Directory.Exists(p) && !File.Exists(p));
                if (missingPath != null)
                {
                    _lastErrorCode = ErrorCode.BackupSourceMissing;
                    _lastErrorPath = missingPath.TrimEnd(Path.DirectorySeparatorChar);
                    task.SetState(IndexingState.Error, new DirectoryNotFoundException(missingPath));
                    return;
                }
                var files = new List<IndexingFile>();
                foreach (string path in task.Paths)
                {
                    // Enumeration runs outside _dbLock, so queries are not blocked during the disk
                    // walk.
                    Enumerate(path, files);
                }
                lock (_dbLock)
                {
                    if (_database == null)
                    {
                        // If Close ran during the scan, nothing is stored, and the task stays in
                        // Started.
                        return;
                    }
                    // Old rows for these paths are removed before the new list is added, so
                    // entries deleted on disk drop out of the index.
                    _database.RemoveFilesForPaths(task.Paths);
                    _database.Add(files);
                }
                var callback = task.Callback;
                if (callback != null)
                {
                    foreach (IndexingFile file in files)
                    {
                        callback.OnIndexOneFile(task, file);
                    }
                }
                _lastErrorCode = ErrorCode.ErrorOK;
                _lastErrorPath = string.Empty;
                task.SetState(IndexingState.Completed);
            }
            catch (Exception ex)
            {
                LogHelper.IndexLogger.Error("JobIndexingService scan " + task, ex);
                _lastErrorCode = ErrorCode.ExceptionHappened;
                // The exception message stands in for the path in GetLastErrorCode.
                _lastErrorPath = ex.Message;
                task.SetState(IndexingState.Error, ex);
            }
        }

        private static void Enumerate(string path, List<IndexingFile> files)
        {
            // A file path yields one entry and skips the exclusion check. A directory path yields
            // its contents but not the directory itself.
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                files.Add(new JobIndexingFile(info.FullName, info.Attributes, info.Length, info.CreationTimeUtc, info.LastWriteTimeUtc));
                return;
            }
            // An explicit stack walks the tree depth-first without recursion, so deep trees cannot
            // overflow the call stack.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                DirectoryInfo directory = pending.Pop();
                IEnumerable<FileSystemInfo> entries;
                try
                {
                    entries = directory.EnumerateFileSystemInfos().ToList();
                }
                catch (Exception ex)
                {
                    // An unreadable directory is logged and skipped, and the walk continues with
                    // the rest.
                    LogHelper.IndexLogger.Error("JobIndexingService enumerate " + directory.FullName, ex);
                    continue;
                }
                foreach (FileSystemInfo entry in entries)
                {
                    // Excluded entries are neither listed nor descended into.
                    if (PathHelper.IsExcludedFile(entry.FullName, entry.Attributes))
                    {
                        continue;
                    }
                    var fileInfo = entry as FileInfo;
                    files.Add(new JobIndexingFile(entry.FullName, entry.Attributes, fileInfo != null ? fileInfo.Length : 0, entry.CreationTimeUtc, entry.LastWriteTimeUtc));
                    // Reparse points are listed but not followed, which keeps links from causing
                    // loops or repeat visits.
                    if (entry is DirectoryInfo && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push((DirectoryInfo)entry);
                    }
                }
            }
        }

        #endregion

        #region watching

        private void StartWatching(JobIndexingTask task, TaskWatch watch)
        {
            // The timer is created stopped; only a change event arms it.
            watch.IdleTimer = new Timer(state => task.OnFileWatchingIdle(), null, Timeout.Infinite, Timeout.Infinite);
            foreach (string path in task.Paths)
            {
                try
                {
                    bool isDirectory = Directory.Exists(path);
                    // For a file path, its parent folder is watched with the file name as filter
                    // and no subdirectories. For example, "/data/a.txt" watches "/data" with
                    // filter "a.txt".
                    var watcher = new FileSystemWatcher(isDirectory ? path : Path.GetDirectoryName(path))
                    {
                        IncludeSubdirectories = isDirectory,
                        Filter = isDirectory ? "*" : Path.GetFileName(path),
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                    };
                    FileSystemEventHandler onChanged = (sender, e) => OnFileSystemChanged(task, watch, e);
                    watcher.Created += onChanged;
                    watcher.Changed += onChanged;
                    watcher.Deleted += onChanged;
                    // Renamed needs its own lambda because its handler type is
                    // RenamedEventHandler.
                    watcher.Renamed += (sender, e) => OnFileSystemChanged(task, watch, e);
                    watcher.EnableRaisingEvents = true;
                    watch.Watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    // A path that cannot be watched is logged, and the remaining paths are still
                    // watched.
                    LogHelper.IndexLogger.Error("JobIndexingService watch " + path, ex);
                }
            }
        }

        private void StopWatching(TaskWatch watch)
        {
            foreach (FileSystemWatcher watcher in watch.Watchers)
            {
                // Raising is turned off before disposal so no further events reach the handlers.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            watch.Watchers.Clear();
            watch.IdleTimer?.Dispose();
        }

        private void OnFileSystemChanged(JobIndexingTask task, TaskWatch watch, FileSystemEventArgs e)
        {
            if (task.ScanningStatus != ScanningState.Normal)
            {
                return;
            }
            lock (_dbLock)
            {
                _database?.AddFileChangedEvent(e);
            }
            task.OnFileChanged(e);
            // Each change pushes the one-shot idle report to 3000 ms after itself. For example,
            // changes at 0 s and 2 s give one idle call at 5 s.
            watch.IdleTimer?.Change(WatchingIdleDelay, Timeout.Infinite);
        }

        #endregion
    }
}
