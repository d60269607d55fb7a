using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Utilities.Common;
using NorveTor.Models;
using NorveTor.Event;

namespace NorveTor.Indexing.Internal
{
    /// <summary>
    /// Index task for copy job.
    /// </summary>
    internal class JobIndexingTask : IndexingTask
    {
        /// <summary>
        /// Indexing directories path proccessed while scanning indexing files
        /// </summary>
        public IList<string> ScannedDirectories;


        /// <summary>
        /// Indexing service in which this task registered.
        /// </summary>
        public JobIndexingService Service { get; protected set; }

        /// <summary>
        /// Initialize a indexing task of a source path.
        /// </summary>
        /// <param name="service">Indexing service for the task.</param>
        /// <param name="job">A backup job to scan</param>
        public JobIndexingTask(JobIndexingService service, Job job)
        {
            Service = service;
            this.Job = job;
            Paths = new List<string>();
            Filters = new Dictionary<string, object>();
            FileChanged = new FileChangedEvent(this);

            // A new task starts as a non-real-time task in the Normal scanning state.
            this.IsRealTimeTask = false;
            this.ScanningStatus = ScanningState.Normal;

            // handle backup and sync job differently
            if (job is BackupJob)
            {
                foreach (BackupSource source in (job as BackupJob).SourceList)
                {
                    var sourceFilter = source.SourceFilter;
                    var sourcePath = source.SourcePath;

                    // Null or empty source paths are skipped, and no filter is recorded for them.
                    if (!string.IsNullOrEmpty(sourcePath))
                    {
                        Paths.Add(PathHelper.MakePathEndWithBacksplashIfDirectory(sourcePath));
                        // Filters are keyed by the source path as configured, not by the
                        // normalized entry added to Paths. MediaType.None means no filter and adds
                        // no entry. Dictionary.Add throws if two sources with filters share the
                        // same path.
                        if (sourceFilter != MediaType.None) Filters.Add(sourcePath, sourceFilter);
                    }
                }
            } else if (job is SyncJob)
            {
                var jobAsSync = job as SyncJob;
                var paths = new List<string>();
                // A sync job indexes both sides. An empty side is skipped below, so Paths may hold
                // zero, one or two entries.
                paths.Add(jobAsSync.LeftPath);
                paths.Add(jobAsSync.RightPath);
                foreach (string path in paths)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        Paths.Add(PathHelper.MakePathEndWithBacksplashIfDirectory(path));
                    }
                }
            } else
            {
                // A null job also ends here, because the type tests fail for null.
                throw new Exception("Unsupported Job Type");
            }
        }

        /// <summary>
        /// Flag a task is real time task or not.
        /// </summary>
        public bool IsRealTimeTask { get; set; }

        /// <summary>
        /// The status indicate weather files are being scanned or watched.
        /// </summary>
        public ScanningState ScanningStatus { get; set; }

        /// <summary>
        /// Watch specified external file.
        /// </summary>
        /// <param name="fullName">File fesource fullname.</param>
        public override void WatchOutsideOpenedFile(string fullName)
        {      
            this.Service.WatchOutsideOpenedFile(this, fullName);
        }

        /// <summary>
        /// Set the State of the task and notify indexing callback.
        /// </summary>
        /// <param name="state">New state for the task.</param>
        /// <param name="e">Exception occurred with the task.</param>
        public void SetState(IndexingState state, Exception e = null)
        {
            // State and Exception are assigned before notifying, so a listener reading them sees
            // the new values. Omitting e clears any earlier exception.
            this.State = state;
            this.Exception = e;
            // Reads the callback once, so the null check and the call use the same reference even
            // if another thread clears it in between.
            var callback = this.Callback;
            if (callback != null) callback.OnTaskStateChanged(this, state);
        }

        /// <summary>
        /// callback when when specified file changed.
        /// </summary>
        /// <param name="e">FileSystemEventArgs object.</param>
        public void OnFileChanged(FileSystemEventArgs e)
        {            
            var args = new FileChangedEventArgs(FileChangedEventTypes.FileSystem, e);
            var callback = this.WatchingCallback;
            // The watching callback is notified before FileChanged listeners. The other notify
            // methods keep the same order.
            if (callback != null) callback.OnTaskFileChanged(this, args);
            this.FileChanged.Send(args);
        }

        /// <summary>
        /// callback when when file watching idle.
        /// </summary>
        public void OnFileWatchingIdle()
        {
            var args = new FileChangedEventArgs(FileChangedEventTypes.WatchingIdle, EventArgs.Empty);
            var callback = this.WatchingCallback;
            if (callback != null) callback.OnTaskFileChanged(this, args);
            this.FileChanged.Send(args);
        }

        /// <summary>
        /// callback when when specified external file closed.
        /// </summary>
        /// <param name="fullName"></param>
        public void OnFileOutsideClosed(string fullName)
        {
            var args = new FileChangedEventArgs(FileChangedEventTypes.OutsideClosed, new FileOutsideClosedEventArgs(fullName));
            var callback = this.WatchingCallback;
            if (callback != null) callback.OnTaskFileChanged(this, args);
            this.FileChanged.Send(args);
        }

        /// <summary>
        /// Return task debug string.
        /// </summary>
        /// <returns>Returned string.</returns>
        public override string ToString()
        {
            // Job may be null here, which gives an empty name.
            return string.Format("Indexing Task, Name:[{0}], State:[{1}], ScanState:[{2}]", Job == null ? ""  : this.Job.JobName,   this.State, this.ScanningStatus);
        }
    }
}
