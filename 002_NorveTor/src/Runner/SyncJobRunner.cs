/*
 * Runs a folder-to-folder sync job between two local roots. Init caches both roots and registers
 * an indexing task that scans them. On each run, JobRunning_GetFiles forces a scan and waits for
 * it, then splits the indexed files by root. JobRunning_Compare turns that split into copy items
 * and, for master/slave, delete items, and JobRunning_Transfer hands them to a hard-disk transfer
 * object and blocks until OnTransferEnd signals. The transfer callbacks update counts, sizes,
 * speed and per-file errors on the job status. Between runs, file-watcher, disk, battery and
 * schedule state feed the flags that IsReadyToStart reads. The change flags are shared across
 * threads under lock(this), and two ManualResetEvents hold the run thread during indexing and
 * transfer.
 */
using NorveTor;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Extension;
using NorveTor.Indexing;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using DeviceManage.Helper;
using DeviceManage.IntegratedModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities.Common;
using Utilities.Extensions;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace NorveTor.Runner
{
    /// <summary>
    /// This runner is to do the "Sync" job.
    /// Every SyncJobRunner will create one new IndexingTask and add 
    /// the task into the IndexingService to get the index information.
    /// </summary>
    public class SyncJobRunner : JobRunner, IndexingTaskCallback, IndexingTaskWatchingCallback, ITransferCallback, IFileSystemWatcherFilter
    {
        /// <summary>
        /// Filled by PrepareAllTransferItems, passed to the transfer object and summed for
        /// TotalSize, then cleared in JobRunning_End and Uninit.
        /// </summary>
        protected IList<TransferItem> _allItems = new List<TransferItem>();     // Being transfer, or being prepared to transfer.
        /// <summary>
        /// Receives each item whose OnItemTransferEnd result succeeded; cleared at the end of every
        /// run.
        /// </summary>
        protected IList<TransferItem> _transferredItems = new List<TransferItem>();
        /// <summary>
        /// Receives every item that did not succeed, cancelled ones included; only non-cancelled
        /// failures also reach _failedFileList.
        /// </summary>
        protected IList<TransferItem> _transferFailedItems = new List<TransferItem>();
        /// <summary>
        /// Only TransferToHDDForMSSync receives this list. Its items count toward TotalCount but
        /// carry no Size, so they add nothing to TotalSize.
        /// </summary>
        protected IList<TransferItem> _itemsToDelete = new List<TransferItem>();      // Master/slave only: slave items the master lacks.

        // lock the collection
        private object _collectionLock = new object();

        /// <summary>
        /// Fed the size of each finished item and used for AverageSpeed and remaining-time
        /// estimates; it is started in OnTransferStart and ended in OnTransferEnd.
        /// </summary>
        protected SpeedCalculator _speedCalc = new SpeedCalculator(10 * 1024 * 1024);

        /// <summary>
        /// The same object as _job, cast once in the constructor; most members dereference it
        /// without a null check.
        /// </summary>
        protected SyncJob _syncJob;
        /// <summary>
        /// Non-null only while JobRunning_Transfer runs; Stop, the battery handler and
        /// OnItemTransferEnd call Stop on it.
        /// </summary>
        protected TransferTo _transferTo;

        protected IndexingService _indexingService;
        /// <summary>
        /// Created in Init and removed from the service and nulled in Uninit.
        /// </summary>
        protected IndexingTask _indexingTask;

        /// <summary>
        /// Set by OnTaskStateChanged for this runner's task; WaitIndexFinished blocks on it with no
        /// timeout.
        /// </summary>
        protected ManualResetEvent indexingEvent;     // reset when indexing is not done.
        /// <summary>
        /// Created per transfer, set by OnTransferEnd, disposed and nulled once JobRunning_Transfer
        /// is released.
        /// </summary>
        protected ManualResetEvent _transferEvent;

        /// <summary>
        /// Roots with a guaranteed trailing separator, rebuilt by UpdateLeftRightPath; every prefix
        /// filter and relative-path Substring below uses these rather than the raw job paths.
        /// </summary>
        protected string lPath = "";
        protected string rPath = "";
        
        private const int _uploadItemsCount = 1;

        /// <summary>
        /// Non-null only for Daily, Weekly or Monthly schedules; JobRunning_End re-arms it and
        /// Uninit closes it.
        /// </summary>
        private NorveTor.Event.TimerEvent _timerEvent;

        /// <summary>
        /// Count of files reported by OnIndexOneFile since the last reset in Init or
        /// OnIndexingCompleted.
        /// </summary>
        protected long lTotalIndexedFiles;

        /// <summary>
        /// These HResult values are compared with TransferResult.HResult in OnItemTransferEnd and
        /// with FailedFile.HResult in ResolveTransferFailedFiles.
        /// </summary>
        private const int hResultSystemIOException = -2147024864;
        private const int hResultDirectoryNotFoundException = -2147024893;
        private const int hResultFileNotFoundException = -2147024894;
        private const int hResultPathTooLongException = -2147024690;
        private const int hResultUnauthorizedAccessException = -2147024891;
        private const int hResultInvalidParameter = -2147024809;
        private const int hResultNoEnoughSpace = -2147024784;
        /// <summary>
        /// 4 × 1024 × 1024 × 1024 = 4,294,967,296 bytes. Items at or above this size that fail with
        /// the invalid-parameter HResult on a FAT32 target get a dedicated error code.
        /// </summary>
        private const long l4GBSize = 4L * 1024L * 1024L * 1024L;

        /// <summary>
        /// Passed, ORed with the master/slave case, as the second argument of GetFiles in
        /// JobRunning_GetFiles.
        /// </summary>
        protected bool supportSyncEmptyDirectory;

        public SyncJobRunner(Job job) : base(job)
        {
            // The runner relies on the job being a SyncJob; the cast yields null otherwise.
            _syncJob = _job as SyncJob;
        }

        /// <summary>
        /// Only the three calendar schedule types get a timer, armed for the job's NextRunTime. Any
        /// other type, such as Continuously or DeviceConnected, returns null, so no timer handler
        /// is registered.
        /// </summary>
        private NorveTor.Event.TimerEvent CreateTimerBySchedule()
        {
            DateTime nextRunTime;
            JobScheduleType jobScheduleType = _syncJob.JobScheduleOption.ScheduleType;
            if (jobScheduleType == JobScheduleType.Daily ||
                jobScheduleType == JobScheduleType.Weekly ||
                jobScheduleType == JobScheduleType.Monthly)
            {
                nextRunTime = _syncJob.NextRunTime;
            }
            else
            {
                return null;
            }
            NorveTor.Event.TimerEvent timerEvent = TimerEvent.createTimerEvent(nextRunTime, false);
            return timerEvent;
        }

        private void UpdateLeftRightPath()
        {
            // This ensures that both cached roots end in a separator. With the trailing separator,
            // "C:\A" cannot also match "C:\AB\x" in the StartsWith filters, and
            // Substring(lPath.Length) leaves a clean relative path. The configured path must not
            // be empty, or Substring throws.
            lPath = (_syncJob.LeftPath.Substring(_syncJob.LeftPath.Length - 1) != Path.DirectorySeparatorChar.ToString() ? _syncJob.LeftPath + Path.DirectorySeparatorChar : _syncJob.LeftPath);
            // For example, a RightPath of "D:\Backup" is cached as "D:\Backup\", while "E:\" is
            // kept unchanged because it already ends in the separator.
            rPath = (_syncJob.RightPath.Substring(_syncJob.RightPath.Length - 1) != Path.DirectorySeparatorChar.ToString() ? _syncJob.RightPath + Path.DirectorySeparatorChar : _syncJob.RightPath);

        }
        
        #region Init | Running | End
        /// <summary>
        /// Init the environment for the job to run.
        /// </summary>
        /// <param name="evtDispatcher"></param>
        /// <param name="jobRunnerStatusCallback"></param>
        public override bool Init(NorveTor.Event.EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            // A failed base Init returns before any handler or task is registered, so nothing here
            // needs undoing.
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }
            // listen to events:
            _evtDispatcher.addEventHandler(BatteryEvent.SharedInstance, BatteryEventHandler);
            // The battery, login and disk handlers registered here are removed again in Uninit.
            _evtDispatcher.addEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            _evtDispatcher.addEventHandler(LogicalDiskChangedEvent.SharedInstance, LogicalDiskChangedEventHandler);

            // The event is reused across Init calls and reset to unsignalled, so a later wait
            // blocks until the new task reports.
            if (indexingEvent == null)
            {
                indexingEvent = new ManualResetEvent(false);
            }
            else
            {
                indexingEvent.Reset();
            }
            // The roots must be cached before the task is created, because the file-changed and
            // indexing callbacks filter by lPath and rPath.
            UpdateLeftRightPath();
            // Phase 1: Prepare Index Task.

            // Phase1.1: Get Index Service and add task to it:
            lTotalIndexedFiles = 0;
            // The counter and the published count restart at zero for the new task.
            _job.JobStatus.IndexedFiles = 0;
            _indexingService = IndexingService.SharedInstance;
            // Both callbacks are attached before AddTask hands the task to the service.
            _indexingTask = _indexingService.NewTask(_syncJob);
            _indexingTask.Callback = this;
            _indexingTask.WatchingCallback = this;

            // The task's FileChanged event is routed to FileChangedEventHandler; Uninit removes
            // this handler before dropping the task.
            _evtDispatcher.addEventHandler(_indexingTask.FileChanged, FileChangedEventHandler);
            _indexingService.AddTask(_indexingTask);

            // IsIndexing stays true until OnTaskStateChanged sees Completed or Initialized for
            // this task.
            _syncJob.JobStatus.IsIndexing = true;

            // The registered TimerEventHandler only logs; JobRunning_End moves the timer to the
            // next NextRunTime.
            _timerEvent = CreateTimerBySchedule();
            if (_timerEvent != null)
            {
                _evtDispatcher.addEventHandler(_timerEvent, TimerEventHandler);
            }
            
            // Failures left over from a previous run are re-examined: entries with the sharing IO
            // HResult are handed to the task's watcher. The returned code is not used here.
            if (_syncJob.Error != null && _syncJob.Error.FailedFileList != null)
            {
                ResolveTransferFailedFiles(_syncJob.Error.FailedFileList);
            }
            
            return true;
        }

        public override void Uninit()
        {
            // Pending lists are dropped first, so a later Init starts with empty collections.
            _allItems.Clear();
            _transferredItems.Clear();
            _transferFailedItems.Clear();
            _itemsToDelete.Clear();

            if (_timerEvent != null)
            {
                // The timer is closed, then its handler removed, and the field is nulled even when
                // no dispatcher exists.
                _timerEvent.CloseEvent();
                if (_evtDispatcher != null)
                {
                    _evtDispatcher.removeEventHandler(_timerEvent, TimerEventHandler);
                }
            }
            _timerEvent = null;

            // IsIndexing is cleared here because no task will report Completed once it is removed
            // below.
            _syncJob.JobStatus.IsIndexing = false;

            // remove event handler
            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(BatteryEvent.SharedInstance, BatteryEventHandler);
                _evtDispatcher.removeEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
                _evtDispatcher.removeEventHandler(LogicalDiskChangedEvent.SharedInstance, LogicalDiskChangedEventHandler);
            }

            // Phase 1: Remove Index Task.
            if (_indexingTask != null)
            {
                // The handler is removed before RemoveTask, and the field is nulled so
                // ResolveTransferFailedFiles returns early afterwards.
                if (_evtDispatcher != null)
                {
                    _evtDispatcher.removeEventHandler(_indexingTask.FileChanged, FileChangedEventHandler);
                }
                _indexingService.RemoveTask(_indexingTask);
                _indexingTask = null;
            }

            // Backup needn't to do many things here and the derived class will do sufficient things here
            base.Uninit();       // After reset the job status to idle.
        }

        /// <summary>
        /// The running transfer is stopped before the base Stop runs.
        /// </summary>
        public override bool Stop(bool isStopForOtherJob)
        {
            // Stop transfer.
            if (_transferTo != null)
            {
                _transferTo.Stop();
            }

            return base.Stop(isStopForOtherJob);
        }

        /// <summary>
        /// Checks run in a fixed order. A deactivated job, a job whose last error was UserAbort, or
        /// a license-limited job is never ready. Otherwise a schedule-time plus file-change match,
        /// a connected device for DeviceConnected jobs, or an auto-resumable error makes it ready.
        /// </summary>
        public override bool IsReadyToStart()
        {
            bool isReady = false;
            // _syncJob.Error is dereferenced here without a null check.
            _logger.DebugFormat("IsReadyToStart LastErrorCode:{0}, Job={1}", _syncJob.Error.ErrorCode, _syncJob);

            // Phase0: check the preconditions.
            if (!_syncJob.IsActived)
            {
                // If the job is deactived by the license control, the background sync will need to stop;
                isReady = false;
            }
            // Backup is not ready to start because error happen.
            else if (_syncJob.Error.ErrorCode == ErrorCode.UserAbort)
            {
                isReady = false;
            }
            // Backup is not ready to start if it is limited by license            
            else if (_job.IsLicenseLimited)
            {
                isReady = false;
            }
            // Is not License limited
            else
            {
                // For non-continuous schedules IsFileChangedReady is always true, so only
                // IsTimeReady decides this branch.
                if (IsTimeReady(_syncJob.JobScheduleOption) && IsFileChangedReady())
                {
                    isReady = true;
                    _isTriggeredBySchedule = true;
                }
                else if (IsUsedDeviceConnected())
                {
                    // A device-connected start also counts as a scheduled trigger.
                    isReady = true;
                    _isTriggeredBySchedule = true;
                }
                else if (CanAutoResume())
                {
                    // An auto-resume start leaves _isTriggeredBySchedule unchanged.
                    isReady = true;
                }
            }
            _logger.DebugFormat("IsReadyToStart [{0}]", isReady);
            return isReady;
        }

        /// <summary>
        /// True only for DeviceConnected schedules while the last disk event for the monitored
        /// volume was an insertion.
        /// </summary>
        private bool IsUsedDeviceConnected()
        {
            bool isReady = false;
            if (_syncJob.JobScheduleOption.ScheduleType == JobScheduleType.DeviceConnected)
            {
                isReady = _isTargetConnected;
            }

            return isReady;
        }

        /// <summary>
        /// A Continuously job is ready only after a change was seen and the watcher has reported
        /// idle since. Every other schedule type returns true here.
        /// </summary>
        private bool IsFileChangedReady()
        {
            bool isReady = false;

            if (_syncJob.JobScheduleOption.ScheduleType == JobScheduleType.Continuously)
            {
                if (_isFileChanged && _isFileChangedIdle)
                {
                    isReady = true;
                }
            }
            else
            {
                isReady = true;
            }
            return isReady;
        }

        /// <summary>
        /// Start "Running" job
        /// </summary>
        protected override bool JobRunning_Init()
        {
            // The change flags are cleared under the same lock as FileChangedEventHandler, so
            // changes seen before the run count as handled by this run.
            lock (this)
            {
                _isFileChanged = false;
                _isFileChangedIdle = false;
                _syncJob.JobStatus.IsFileChanged = false;
            }

            bool run = false;
            // The checks follow the base Init: roots exist, pro subscription, System attribute,
            // battery. Each is guarded by run, so the first failure's error code is the one kept.
            run = base.JobRunning_Init();
            if (run)
            {
                // Uses the cached roots; a missing side, for example an unplugged drive, gives
                // ESyncPathIsNotFound.
                run = Directory.Exists(lPath) && Directory.Exists(rPath);

                if (!run)
                {
                    _jobRunningErrorCode = ErrorCode.ESyncPathIsNotFound;
                }
            }

            // An expired pro feature gives NotLogin when not signed in and SubscriptionOutOfDate
            // otherwise. CanAutoResume treats both as resumable, the second only once the
            // subscription is valid again.
            if (run && ProFeatureHelper.IsProFeatureOutOfDate(_syncJob))
            {
                if (!DataManager.MyCloudInstance.IsSignedIn)
                {
                    _jobRunningErrorCode = ErrorCode.NotLogin;
                }
                else
                {
                    _jobRunningErrorCode = ErrorCode.SubscriptionOutOfDate;
                }
                run = false;
            }

            if (run)
            {
                DirectoryInfo target = new DirectoryInfo(rPath);
                DirectoryInfo source = new DirectoryInfo(lPath);
                // A volume root passes even when it carries the System attribute; a non-root
                // folder passes only without it. For example, a source "D:\Data\" marked System
                // fails with ESyncCopyItemFailedDueToRights.
                run = (source.Root.FullName.Equals(source.FullName) || (source.Attributes & FileAttributes.System) == 0) &&
                      (target.Root.FullName.Equals(target.FullName) || (target.Attributes & FileAttributes.System) == 0);
                if (!run)
                {
                    _jobRunningErrorCode = ErrorCode.ESyncCopyItemFailedDueToRights;
                }
            }

            // A BatteryLow stop can later be resumed through CanAutoResumeByBatteryStatus.
            if (run && IsNeedStopJobByBatteryStatus())
            {
                _jobRunningErrorCode = ErrorCode.BatteryLow;
                run = false;
            }

            return run;
        }

        protected override bool JobRunning_Transfer()
        {
            // The transfer runs asynchronously. This thread blocks on _transferEvent until
            // OnTransferEnd sets it.
            // A master/slave sync also deletes what the slave holds beyond the master.
            _transferTo = _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.MasterSlave ? new TransferToHDDForMSSync(_allItems, _itemsToDelete, this) : new TransferToHDDForSync(_allItems, this);
            _transferEvent = new ManualResetEvent(false);
            // For example, three copies of 10, 20 and 30 bytes plus two deletions give TotalCount
            // 5 and TotalSize 60.
            _job.JobStatus.TotalCount = _allItems.Count + _itemsToDelete.Count;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _allItems.Sum(item => item.Size);
            // An initial estimate from the speed calculator, made before any item has moved.
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

            // Start is called before WaitOne; OnTransferEnd releases the wait by setting
            // _transferEvent.
            _transferTo.Start();

            _transferEvent.WaitOne();

            // transfer ends
            _transferEvent.Reset();
            // Once disposed and nulled, a late OnTransferEnd reaches _transferEvent?.Set() with
            // null and does nothing.
            _transferEvent.Dispose();
            _transferEvent = null;
            _transferTo = null;

            _logger.Debug("JobRunning_Transfer End");
            // Always returns true; transfer failures are reported through _jobRunningErrorCode set
            // in the callbacks.
            return true;
        }

        protected override bool JobRunning_Compare()
        {
            // Reads the left and right lists that JobRunning_GetFiles just filled, and rebuilds
            // _allItems and _itemsToDelete.
            PrepareAllTransferItems();

            if (_allItems != null)
            {
                _logger.DebugFormat("[Sync][SyncJobRunner]JobRunning_Compare, Need Transfer file Count={0}", _allItems.Count);
            }
            else
            {
                _logger.Debug("[Sync][SyncJobRunner]JobRunning_Compare, _allItems == null");
            }

            return true;
        }


        // Wait for indexing
        protected void WaitIndexFinished()
        {
            // No timeout: only OnTaskStateChanged for this task, with Completed or Initialized,
            // releases the wait.
            indexingEvent.WaitOne();
        }

        // Wait for indexing done.
        protected override bool JobRunning_GetFiles()
        {
            // The event is reset before ForceScanTask, so a completion left from an earlier scan
            // cannot release this wait early.
            _syncJob.JobStatus.IsIndexing = true;
            indexingEvent.Reset();
            _indexingService.ForceScanTask(_indexingTask);
            WaitIndexFinished();
            // A cancellation observed after the scan ends the run here with false.
            if (_isCancelled)
            {
                return false;
            }

            // The second argument is true when empty directories are supported or the sync type is
            // master/slave, the two cases that use directory entries.
            List<IndexingFile> lIndexingFiles_All = _indexingService.GetFiles(_indexingTask,supportSyncEmptyDirectory || _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.MasterSlave);
            if (lIndexingFiles_All != null)
            {
                // Ordinal prefix matching against the separator-terminated root. With lPath
                // "C:\A\", "C:\A\x.txt" is kept and "C:\AB\x.txt" is not.
                _indexingLeftFiles = lIndexingFiles_All.Where(value => value.FullName.StartsWith(lPath, StringComparison.Ordinal)).ToList();
                if (_indexingLeftFiles != null)
                {
                    _logger.DebugFormat("[Sync][SyncJobRunner]JobRunning_GetFiles. Left File Count = {0}", _indexingLeftFiles.Count);
                }
                else
                {
                    _logger.Debug("[Sync][SyncJobRunner]JobRunning_GetFiles. _indexingLeftFiles == null");
                }

                _indexingRightFiles = lIndexingFiles_All.Where(value => value.FullName.StartsWith(rPath, StringComparison.Ordinal)).ToList();
                if (_indexingRightFiles != null)
                {
                    _logger.DebugFormat("[Sync][SyncJobRunner]JobRunning_GetFiles. Right File Count = {0}", _indexingRightFiles.Count);
                }
                else
                {
                    _logger.Debug("[Sync][SyncJobRunner]JobRunning_GetFiles. _indexingRightFiles == null");
                }
            }
            else
            {
                _logger.Debug("JobRunning_GetFiles. _indexingService.GetFiles(_indexingTask) == null");
            }

            // Flags are cleared after the file list is taken, so changes reported during the scan
            // count as covered by this run.
            lock (this)
            {
                _isFileChanged = false;
                _isFileChangedIdle = false;
                _syncJob.JobStatus.IsFileChanged = false;
            }

            return true;
        }

        /// <summary>
        /// Reset job status and event listener.
        /// </summary>
        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            // The base runs first, then this runner drops its per-run lists and file snapshots so
            // the next run starts from a fresh scan.
            base.JobRunning_End(dtLastRunTime);

            _allItems.Clear();
            _transferredItems.Clear();
            _transferFailedItems.Clear();
            _itemsToDelete.Clear();
            _indexingLeftFiles = null;
            _indexingRightFiles = null;
            _job.LastRunTime = dtLastRunTime;

            if (_timerEvent != null)
            {
                // The timer is re-armed to the job's NextRunTime for the next calendar trigger.
                _timerEvent.ResetTimer(_syncJob.NextRunTime);
            }
        }

        /// <summary>
        /// Entries whose HResult is the sharing IO error are handed to the task's watcher, and the
        /// result is FileInUsed if there was at least one. A null list throws at Count; an empty
        /// list gives ErrorOK.
        /// </summary>
        protected override ErrorCode ResolveTransferFailedFiles(List<FailedFile> failedFileList)
        {
            if (failedFileList.Count == 0)
            {
                return ErrorCode.ErrorOK;
            }
            if (_indexingTask == null)
            {
                return ErrorCode.ErrorOK; // actually the state can't be reached, only can be stoped when _indexingTask != null
            }
            ErrorCode code = ErrorCode.ErrorOK;
            bool hasFileInUsed = false;
            foreach (var file in failedFileList)
            {
                if (file.HResult == hResultSystemIOException)
                {
                    _indexingTask.WatchOutsideOpenedFile(file.FilePath);
                    hasFileInUsed = true;
                }
            }
            if (hasFileInUsed)
            {
                code = ErrorCode.FileInUsed;
            }

            return code;
        }
        #endregion

        #region IndexingTask callback

        /// <summary>
        /// Get the task state changed notify and check whether "scan" is complete.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="state"></param>
        public void OnTaskStateChanged(IndexingTask task, IndexingState state)
        {
            // Exceptions are logged and swallowed so they do not propagate into the indexing
            // service.
            try
            {
                _logger.DebugFormat("[Sync][SyncJobRunner]Indexing task state {0} for {1}", state, task.Job.JobName);

                // Only this runner's own task clears IsIndexing and releases WaitIndexFinished;
                // Initialized releases it as well as Completed.
                if (task == _indexingTask && (state == IndexingState.Completed || state == IndexingState.Initialized))
                {
                    _job.JobStatus.IsIndexing = false;
                    indexingEvent.Set();
                }

                // Outside a run, a Completed state triggers the between-runs change check in
                // OnIndexingCompleted.
                if (state == IndexingState.Completed)
                {
                    if (_job.JobStatus.RunningState != JobState.Running)
                    {
                        OnIndexingCompleted();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Sync OnTaskStateChanged Failed", e);
            }
        }

        /// <summary>
        /// Status is published on the first file and then on every 50th: after files 1, 50, 100 and
        /// so on, not for files 2 to 49.
        /// </summary>
        public void OnIndexOneFile(IndexingTask task, IndexingFile file)
        {
            lTotalIndexedFiles++;
            if (lTotalIndexedFiles == 1 || lTotalIndexedFiles % 50 == 0)
            {
                _job.JobStatus.IndexedFiles = lTotalIndexedFiles;
            }
        }
        #endregion

        #region Indexing watching callback
        // If the big task is complete

        /// <summary>
        /// After indexing completed,  Waiting for input.
        /// </summary>
        protected void OnIndexingCompleted()
        {
            // Resets the counter, then compares the last index. If anything needs syncing, the
            // change flags are set, unless a run is in progress, and the status callback is
            // notified in either case.
            lTotalIndexedFiles = 0;
            if (HasFileChanged())
            {
                lock (this)
                {
                    if (_job.JobStatus.RunningState != JobState.Running)
                    {
                        _job.JobStatus.IsFileChanged = true;
                        _isFileChangedIdle = true;
                        _isFileChanged = true;
                    }
                }
                _jobRunnerStatusCallback.OnJobIndexingCompleted(this);
            }
        }
        #endregion

        #region Transfer Callback

        /// <summary>
        /// Both overloads reset the speed calculation and refresh progress; the counts passed to
        /// the second are not used.
        /// </summary>
        public void OnTransferStart()
        {
            _logger.Debug("[Sync][SyncJobRunner]OnTransferStart()");
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();

        }

        public void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            _logger.Debug("[Sync][SyncJobRunner]OnTransferStart()");
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();
        }

        public void OnItemTransferStart(TransferItem item)
        {
            _job.JobStatus.Progress = GetProgress();
            _logger.DebugFormat("[Sync][SyncJobRunner]OnItemTransferStart(), Path From: {0}; Path To {1}", item.PathFrom, item.PathTo);
        }

        /// <summary>
        /// On success the item counts toward finished, succeeded, size and speed. On a
        /// non-cancelled failure it counts toward finished, size and speed, and a FailedFile is
        /// recorded. A cancelled item is only added to _transferFailedItems.
        /// </summary>
        public void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            _logger.DebugFormat("[Sync][SyncJobRunner]OnItemTransferEnd(), Path From: {0}; Path To {1}; Success: {2}", item.PathFrom, item.PathTo, result.IsSucceeded);

            if (!result.IsSucceeded)
            {
                _logger.ErrorFormat("[Sync][SyncJobRunner]OnItemTransferEnd(), Error Happen, error code: {0}", result.HResult);
            }

            // Deal with Transfered Items.
            // Deal with Transfer Failed Items.
            // _allItems should be dealed here.
            bool shouldSetStopEvent = false;
            if (result.IsSucceeded)
            {
                _transferredItems.Add(item);
                _job.JobStatus.FinishedCount++;
                // Failed items are also subtracted from RemainingSize and fed to the speed
                // calculator, so the remaining size reaches zero once every item has finished.
                _job.JobStatus.RemainingSize -= item.Size;
                _speedCalc.TransferBlock(item.Size);
                _job.JobStatus.SucceededCount++;
                _job.JobStatus.SucceededSize += item.Size;
                _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

                _logger.DebugFormat("[Sync][SyncJobRunner]OnItemTransferEnd(), Remain Size:{0}; Remain Time:{1}, Current Speed: {2}", _job.JobStatus.RemainingSize, _job.JobStatus.RemainingTime, _job.JobStatus.CurrentSpeed);

            }
            else
            {
                _transferFailedItems.Add(item);

                // Cancelled items produce no FailedFile and leave FinishedCount unchanged.
                if (result.TransferError != TransferError.Cancelled)
                {
                    FailedFile failedInfo = new FailedFile();
                    failedInfo.FilePath = item.PathFrom;
                    if (result.Exception != null)
                    {
                        failedInfo.RawMessage = result.Exception.Message;
                        failedInfo.HResult = result.HResult;

                        // The HResult picks the per-file error. Some cases also set a job-level
                        // error and request a stop of the whole transfer.
                        switch (result.HResult)
                        {
                            case hResultPathTooLongException:
                                failedInfo.ErrorCode = ErrorCode.ESyncPathIsTooLong;
                                break;
                            case hResultUnauthorizedAccessException:
                                failedInfo.ErrorCode = ErrorCode.ESyncCopyItemFailedDueToRights;
                                break;
                            case hResultInvalidParameter:
                                // A 5 GB item that fails on a target where Utility.IsFAT32Volume
                                // is true gets ESyncLargeFileCopyInFAT32Exception with an empty
                                // message. A 1 GB item gets ESyncInvalidParameter.
                                if (item.Size >= l4GBSize && Utility.IsFAT32Volume(item.PathTo))
                                {
                                    failedInfo.ErrorCode = ErrorCode.ESyncLargeFileCopyInFAT32Exception;
                                    failedInfo.RawMessage = string.Empty;
                                }
                                else
                                {
                                    failedInfo.ErrorCode = ErrorCode.ESyncInvalidParameter;
                                }
                                break;

                            case hResultFileNotFoundException:
                            case hResultDirectoryNotFoundException:
                                // The error names the side whose file is missing, source first; if
                                // both exist, ESyncPathIsNotFound is used.
                                if (!File.Exists(item.PathFrom))
                                {
                                    failedInfo.ErrorCode = ErrorCode.ESyncSourcePathIsNotAccessable;
                                }
                                else if (!File.Exists(item.PathTo))
                                {
                                    failedInfo.ErrorCode = ErrorCode.ESyncTargetPathIsNotAccessable;
                                }
                                else
                                {
                                    failedInfo.ErrorCode = ErrorCode.ESyncPathIsNotFound;
                                }

                                // If either cached root has disappeared, the whole job fails with
                                // ESyncPathIsNotFound and the transfer is stopped.
                                if (!Directory.Exists(lPath) || !Directory.Exists(rPath))
                                {
                                    _jobRunningErrorCode = ErrorCode.ESyncPathIsNotFound;
                                    shouldSetStopEvent = true;
                                }
                                break;

                            case hResultSystemIOException:
                                failedInfo.ErrorCode = ErrorCode.ESyncCopyItemFailed;
                                break;

                            // Lack of space is a job-level OutOfSpace error and stops the
                            // transfer.
                            case hResultNoEnoughSpace:
                                _jobRunningErrorCode = ErrorCode.OutOfSpace;
                                shouldSetStopEvent = true;
                                break;

                            default:
                                failedInfo.ErrorCode = ErrorCode.UnknownError;
                                break;
                        }
                    }
                    else
                    {
                        failedInfo.ErrorCode = ErrorCode.UnknownError;
                    }
                    _failedFileList.Add(failedInfo);

                    _job.JobStatus.FinishedCount++;
                    _job.JobStatus.RemainingSize -= item.Size;
                    _speedCalc.TransferBlock(item.Size);
                    _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                    _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

                    _logger.DebugFormat("[Sync][SyncJobRunner]OnItemTransferEnd(), Remain Size:{0}; Remain Time:{1}, Current Speed: {2}", _job.JobStatus.RemainingSize, _job.JobStatus.RemainingTime, _job.JobStatus.CurrentSpeed);
                }
            }

            _job.JobStatus.Progress = GetProgress();
            // Stop is requested only after this item's result and progress are recorded.
            if (shouldSetStopEvent)
            {
                _transferTo.Stop();
            }
        }

        public FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            // An existing target is never replaced through this callback.
            return FileConflictAction.FCA_NotReplace;
        }

        public void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            _logger.Debug("[Sync][SyncJobRunner]OnItemTransferProgress()");
        }

        /// <summary>
        /// On a failed overall result, the result's error code becomes the job error and the
        /// success counters are zeroed. Progress is forced to 100 either way, then the waiting run
        /// thread is released.
        /// </summary>
        public void OnTransferEnd(TransferResult result)
        {
            _logger.Debug("[Sync][SyncJobRunner]OnTransferEnd()");
            _speedCalc.EndCalculation();
            if (result != null && !result.IsSucceeded)
            {
                _jobRunningErrorCode = result.ErrCode;
                _job.JobStatus.SucceededCount = 0;
                _job.JobStatus.SucceededSize = 0;
            }

            _job.JobStatus.Progress = 100;

            _transferEvent?.Set();

        }
        #endregion

        #region Indexing related
        // 涉及的文件:_allItems; _indexingLeftFiles; _indexingRightFiles;

        protected List<IndexingFile> _indexingLeftFiles;
        protected List<IndexingFile> _indexingRightFiles;

        protected bool _isFileChanged;
        protected bool _isFileChangedIdle;

        /// <summary>
        /// The files being indexed now.
        /// </summary>
        /// <returns></returns>
        protected virtual bool HasFileChanged()
        {
            // Applies the same comparison rules as PrepareAllTransferItems, but stops at the first
            // file that needs syncing. The index is fetched without the extra entries
            // JobRunning_GetFiles can request.
            List<IndexingFile> lastIndex = _indexingService.GetFiles(_indexingTask, false);
            List<IndexingFile> leftIndex = lastIndex.Where(value => value.FullName.StartsWith(lPath, StringComparison.Ordinal)).ToList();
            List<IndexingFile> rightIndex = lastIndex.Where(value => value.FullName.StartsWith(rPath, StringComparison.Ordinal)).ToList();

            bool lastHasFileChanged = false;
            if (leftIndex != null && rightIndex != null)
            {
                _job.JobStatus.IndexedFiles = leftIndex.Count + rightIndex.Count;
                // For RightToLeft sync the left side is never a source, so an empty list is
                // iterated.
                foreach (IndexingFile value in _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.RightToLeft ? new List<IndexingFile>() : leftIndex)
                {
                    string pathFrom = value.FullName;
                    // For example, with lPath "C:\A\" and rPath "D:\B\", "C:\A\sub\f.txt" maps to
                    // "D:\B\sub\f.txt".
                    string pathTo = rPath + value.FullName.Substring(lPath.Length);

                    // A missing target always counts as a change; for an existing one,
                    // _syncJob.Overwritefile decides.
                    if (!Alphaleonis.Win32.Filesystem.File.Exists(pathTo)
                        || _syncJob.Overwritefile(pathFrom, pathTo))
                    {
                        lastHasFileChanged = true;
                        break;
                    }
                }

                // Right-to-left changes are checked only for two-way and right-to-left sync.
                if (_syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.SyncBothSide || _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.RightToLeft)
                {
                    foreach (IndexingFile value in rightIndex)
                    {
                        string pathFrom = value.FullName;
                        string pathTo = lPath + value.FullName.Substring(rPath.Length);

                        if (!Alphaleonis.Win32.Filesystem.File.Exists(pathTo)
                            || _syncJob.Overwritefile(pathFrom, pathTo))
                        {
                            lastHasFileChanged = true;
                            break;
                        }
                    }
                }
                // A slave file the master lacks is to be deleted.
                else if (_syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.MasterSlave)
                {
                    // Master/slave counts a change when any slave entry has no file at the
                    // mirrored master path.
                    lastHasFileChanged |= rightIndex.Any(value => !Alphaleonis.Win32.Filesystem.File.Exists(lPath + value.FullName.Substring(rPath.Length)));
                }
            }

            return lastHasFileChanged;
        }

        /// <summary>
        /// Rebuilds both lists under lock(this) from the snapshots taken in JobRunning_GetFiles. If
        /// either snapshot is null, both lists stay empty.
        /// </summary>
        protected virtual void PrepareAllTransferItems()
        {
            lock (this)
            {
                _allItems.Clear();
                _itemsToDelete.Clear();

                if (_indexingLeftFiles != null && _indexingRightFiles != null)
                {
                    // Left-to-right items are built for every type except RightToLeft, with the
                    // same exists-or-overwrite rule as HasFileChanged.
                    foreach (IndexingFile value in _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.RightToLeft ? new List<IndexingFile>() : _indexingLeftFiles)
                    {
                        TransferItem item = new TransferItem()
                        {
                            PathFrom = value.FullName,
                            PathTo = rPath + value.FullName.Substring(lPath.Length),
                            CloudId = "",
                            Name = Path.GetFileName(value.FullName),
                            Size = value.Length,
                            IsDir = value.IsDirectory,
                            ItemModifyTime = value.ModificationTime,
                            ItemCreationTime = value.CreationTime
                        };

                        if (!Alphaleonis.Win32.Filesystem.File.Exists(item.PathTo)
                            || _syncJob.Overwritefile(item.PathFrom, item.PathTo))
                        {
                            _allItems.Add(item);
                        }
                    }

                    // The reverse direction is added only for two-way and right-to-left sync, so a
                    // two-way run can hold items in both directions.
                    if (_syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.SyncBothSide || _syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.RightToLeft)
                    {
                        foreach (IndexingFile file in _indexingRightFiles)
                        {
                            TransferItem item = new TransferItem()
                            {
                                PathFrom = file.FullName,
                                PathTo = lPath + file.FullName.Substring(rPath.Length),
                                CloudId = "",
                                Name = Path.GetFileName(file.FullName),
                                Size = file.Length,
                                IsDir = false,
                                ItemModifyTime = file.ModificationTime,
                                ItemCreationTime = file.CreationTime
                            };

                            if (!Alphaleonis.Win32.Filesystem.File.Exists(item.PathTo)
                                || _syncJob.Overwritefile(item.PathFrom, item.PathTo))
                            {
                                _allItems.Add(item);
                            }
                        }
                    }
                    else if (_syncJob.SyncOption.SyncType == NorveTor.Models.SyncType.MasterSlave)
                    {
                        // Slave files and folders with no master counterpart are deleted (PathFrom is
                        // the slave item the transfer deletes).
                        foreach (IndexingFile file in _indexingRightFiles)
                        {
                            // The master path is the slave entry's relative path under lPath. An
                            // entry is queued for deletion only when neither a folder nor a file
                            // exists there.
                            string masterPath = lPath + file.FullName.Substring(rPath.Length);
                            if (!Directory.Exists(masterPath) && !File.Exists(masterPath))
                            {
                                _itemsToDelete.Add(new TransferItem() { PathFrom = file.FullName, PathTo = masterPath, CloudId = "", Name = Path.GetFileName(file.FullName), IsDir = file.IsDirectory });
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Auto Reconnect
        /// <summary>
        /// Only NotLogin, TempAbortForOtherJob, BatteryLow once the battery check passes, and
        /// SubscriptionOutOfDate once the subscription is valid again allow an automatic restart.
        /// </summary>
        protected bool CanAutoResume()
        {
            bool ret = false;

            switch (_job.Error.ErrorCode)
            {
                case ErrorCode.NotLogin:
                    ret = true;
                    break;

                case ErrorCode.TempAbortForOtherJob:
                    ret = true;
                    break;

                case ErrorCode.BatteryLow:
                    ret = CanAutoResumeByBatteryStatus();
                    break;

                case ErrorCode.SubscriptionOutOfDate:
                    if (!ProFeatureHelper.IsProFeatureOutOfDate(_syncJob))
                    {
                        ret = true;
                    }
                    break;

                // For other cases, should not do the following things:
                // 1. End up the Job (delete the pending queue, clear the status, clear the progress percentage)
                // 2. Run the job again.
                // For other cases, should wait for user to manully resume job.
                default:
                    _logger.Info("CanAutoResume(), default case in swith");
                    break;
            }
            return ret;
        }
        #endregion

        #region FileWatcher File Event
        /// <summary>
        /// Only logs the change; the flags are updated by FileChangedEventHandler, which the
        /// dispatcher calls for the same task event.
        /// </summary>
        public void OnTaskFileChanged(IndexingTask task, FileChangedEventArgs e)
        {
            _logger.Debug("OnTaskFileChanged()");
            switch (e.Type)
            {
                case FileChangedEventTypes.FileSystem:
                    {
                        FileSystemEventArgs args = e.Args as FileSystemEventArgs;

                        if (args.ChangeType == WatcherChangeTypes.Renamed)
                        {
                            _logger.DebugFormat("Job {0} File {1} from {2} to {3}", task.Job.JobName, args.ChangeType, args.FullPath, (args as RenamedEventArgs).OldFullPath);
                        }
                        else if (args.ChangeType == WatcherChangeTypes.Created)
                        {
                            _logger.DebugFormat("for job {0} file {1} created.",
                                task.Job.JobName,
                                args.FullPath);
                        }
                        else if (args.ChangeType == WatcherChangeTypes.Changed)
                        {
                            _logger.DebugFormat("for job {0} file {1} changed.",
                                task.Job.JobName,
                                args.FullPath);
                        }
                        else
                        {
                            _logger.DebugFormat("Job {0} File {1} {2}", task.Job.JobName, args.ChangeType, args.FullPath);
                        }
                    }
                    break;

                case FileChangedEventTypes.WatchingIdle:
                    _logger.DebugFormat("Job {0} {1}", task.Job.JobName, e.Type);
                    break;

                case FileChangedEventTypes.OutsideClosed:
                    {
                        FileOutsideClosedEventArgs args = e.Args as FileOutsideClosedEventArgs;
                        _logger.DebugFormat("Job {0} File {1} {2}", task.Job.JobName, args.FullName, e.Type);
                    }
                    break;

                default:
                    _logger.InfoFormat("Job {0} {1}", task.Job.JobName, e.Type);
                    break;
            }

        }
        #endregion

        #region Event Handler

        /// <summary>
        /// Acts only during a run: if the battery status calls for stopping, the transfer is
        /// stopped and BatteryLow becomes the job error.
        /// </summary>
        private void BatteryEventHandler(object sender, EventArgs e)
        {
            _logger.DebugFormat("BatteryEventHandler Job: {0}", _job.JobName);
            BatteryEventArgs Args = e as BatteryEventArgs;
            if (Args != null)
            {

                _logger.DebugFormat("BatteryEventHandler, Plugged:{0}, Remain{1}, HasBattery:{2} ", Args.Plugged, Args.Remain, Args.HasBattery);
                if (_job.JobStatus.RunningState == JobState.Running)
                {
                    bool isNeedStop = IsNeedStopJobByBatteryStatus(Args);
                    if (isNeedStop && _transferTo != null)
                    {
                        _transferTo.Stop();
                    }

                    if (isNeedStop)
                    {
                        _jobRunningErrorCode = ErrorCode.BatteryLow;
                    }
                }
            }
        }

        /// <summary>
        /// Registered in Init and removed in Uninit; it takes no action.
        /// </summary>
        private void LoginEventHandler(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Reacts only to events for the volume whose serial number matches the monitored side.
        /// Insertion may move that side's path to the device's new root and marks the target
        /// connected; removal marks it disconnected.
        /// </summary>
        protected virtual void LogicalDiskChangedEventHandler(object sender, EventArgs e)
        {
            _logger.DebugFormat("LogicalDiskChangedEventHandler Job: {0}", _job.JobName);

            LogicalDiskEventArgs logicalDiskEventArgs = e as LogicalDiskEventArgs;
            if (logicalDiskEventArgs.IsNull() || logicalDiskEventArgs.LogicalDiskDevice.IsNull())
            {
                return;
            }
            _logger.Debug(logicalDiskEventArgs.ToString());
            SyncSource syncSource = _syncJob.SyncOption.MonitoredTarget == MonitoredTarget.Left ?
                _syncJob.LeftPathInfo : _syncJob.RightPathInfo;
            
            if (syncSource.IsNull())
            {
                return;
            }
            // Events for any other volume are ignored.
            if (string.Compare(syncSource.VolumeSerialNumber, logicalDiskEventArgs.LogicalDiskDevice.VolumeSerialNumber) != 0)
            {
                return;
            }
            switch (logicalDiskEventArgs.Type)
            {
                case DeviceEventType.Insertion:
                    void UpdateLeft()
                    {
                        string oldRoot = Directory.GetDirectoryRoot(_syncJob.LeftPath);
                        string newRoot = Directory.GetDirectoryRoot(logicalDiskEventArgs.LogicalDiskDevice.DeviceID);
                        // Roots are compared without case. If the device came back as F:\ after
                        // being E:\, a LeftPath of "E:\Photos" becomes "F:\Photos" and its stored
                        // volume details are refreshed.
                        if (string.Compare(oldRoot, newRoot, true) != 0)
                        {
                            _syncJob.LeftPath = _syncJob.LeftPath.Replace(oldRoot, newRoot);
                            _syncJob.LeftPathInfo.DiskDescription = logicalDiskEventArgs.LogicalDiskDevice.Description;
                            _syncJob.LeftPathInfo.DriveType = logicalDiskEventArgs.LogicalDiskDevice.DriveType;
                            _syncJob.LeftPathInfo.ProviderName = logicalDiskEventArgs.LogicalDiskDevice.ProviderName;
                            _syncJob.LeftPathInfo.VolumeName = logicalDiskEventArgs.LogicalDiskDevice.VolumeName;
                            _syncJob.LeftPathInfo.VolumeSerialNumber = logicalDiskEventArgs.LogicalDiskDevice.VolumeSerialNumber;
                            // The cached roots must be rebuilt, or the prefix filters keep using
                            // the old drive.
                            UpdateLeftRightPath();
                        }
                    }

                    void UpdateRight()
                    {
                        string oldRoot = Directory.GetDirectoryRoot(_syncJob.RightPath);
                        string newRoot = Directory.GetDirectoryRoot(logicalDiskEventArgs.LogicalDiskDevice.DeviceID);
                        if (string.Compare(oldRoot, newRoot, true) != 0)
                        {
                            _syncJob.RightPath = _syncJob.RightPath.Replace(oldRoot, newRoot);
                            _syncJob.RightPathInfo.DiskDescription = logicalDiskEventArgs.LogicalDiskDevice.Description;
                            _syncJob.RightPathInfo.DriveType = logicalDiskEventArgs.LogicalDiskDevice.DriveType;
                            _syncJob.RightPathInfo.ProviderName = logicalDiskEventArgs.LogicalDiskDevice.ProviderName;
                            _syncJob.RightPathInfo.VolumeName = logicalDiskEventArgs.LogicalDiskDevice.VolumeName;
                            _syncJob.RightPathInfo.VolumeSerialNumber = logicalDiskEventArgs.LogicalDiskDevice.VolumeSerialNumber;
                            UpdateLeftRightPath();
                        }
                    }
                    switch (_syncJob.SyncOption.MonitoredTarget)
                    {
                        case MonitoredTarget.Left:
                            UpdateLeft();
                            break;
                        case MonitoredTarget.Right:
                            UpdateRight();
                            break;
                    }
                    // Read by IsUsedDeviceConnected for DeviceConnected schedules.
                    _isTargetConnected = true;
                    break;

                case DeviceEventType.Removal:
                    _isTargetConnected = false;
                    break;
            }
        }

        /// <summary>
        /// Events are dropped while the job runs. The rest update the change flags under
        /// lock(this), the same lock JobRunning_Init and JobRunning_GetFiles use to clear them.
        /// </summary>
        protected virtual void FileChangedEventHandler(object sender, EventArgs e)
        {
            FileChangedEventArgs Args = e as FileChangedEventArgs;
            // If the job is running, the event should will be omitted.
            // It is because the job running operation will help update all the infomation.
            if (Args.IsNull() || _job.JobStatus.RunningState == JobState.Running)
            {
                return;
            }
            _logger.DebugFormat("FileChangedEventHandler, Type:{0}, JobName:{1}", Args.Type, _job.JobName);
            lock (this)
            {
                switch (Args.Type)
                {
                    case FileChangedEventTypes.FileSystem:
                        OnFileSystemNotified(Args);
                        break;
                    case FileChangedEventTypes.WatchingIdle:
                        _logger.DebugFormat("ChangeType:{0}", Args.Type);
                        // An idle notice recomputes whether anything needs syncing and marks the
                        // watcher idle, which a Continuously job needs in IsFileChangedReady.
                        if (!HasFileChanged())
                        {
                            _isFileChanged = false;
                            _syncJob.JobStatus.IsFileChanged = false;
                        }
                        else
                        {
                            _isFileChanged = true;
                            _syncJob.JobStatus.IsFileChanged = true;
                        }
                        _isFileChangedIdle = true;
                        break;
                    // A file closed by another program is treated as a change, with the watcher
                    // already idle, so a Continuously job becomes ready at once.
                    case FileChangedEventTypes.OutsideClosed:
                        FileOutsideClosedEventArgs args = Args.Args as FileOutsideClosedEventArgs;
                        _logger.DebugFormat("OutsideClosed, Type:{0},FullName:{1}", Args.Type, args.FullName);
                        _isFileChangedIdle = true;
                        _isFileChanged = true;
                        _job.JobStatus.IsFileChanged = true;
                        break;
                    default:
                        _logger.InfoFormat("FileChangedEventHandler Unhandled case, Type:{0}, JobName:{1}", Args.Type, _job.JobName);
                        break;
                }
            }

        }

        /// <summary>
        /// Returns true to ignore: empty paths, hidden files whose name starts with "~$", files
        /// whose creation time _timeCost.WithinInterval accepts, and "~$" names whose type cannot
        /// be determined. Exceptions are logged and the change is not ignored.
        /// </summary>
        public bool IgnoreChangedFileSystem(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return true;
            }
            try
            {
                bool? isDirectory = FileSystemHelper.IsDirectory(fullPath);
                if (isDirectory == false)
                {
                    var info = new Alphaleonis.Win32.Filesystem.FileInfo(fullPath);
                    if ((info.Attributes & FileAttributes.Hidden) != 0 && info.Name.StartsWith("~$"))
                    {
                        return true;
                    }

                    if (_timeCost.WithinInterval(info.CreationTime))
                    {
                        return true;
                    }
                }
                else if (!isDirectory.HasValue && new Alphaleonis.Win32.Filesystem.FileInfo(fullPath).Name.StartsWith("~$"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("IgnoredChangedFromFileWatcher: " + fullPath, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true to ignore a deletion of a "~$" name or one whose mirror on the other side
        /// no longer exists. An empty path or an exception counts as a change.
        /// </summary>
        public bool IgnoreDeletedFileSystem(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return false;
            }
            try
            {
                var info = new Alphaleonis.Win32.Filesystem.FileInfo(fullPath);
                if (info.Name.StartsWith("~$"))
                {
                    return true;
                }

                string oldPath;
                string newPath;
                // The side is picked by the cached left root as the path's start. Any path that
                // does not start with it is treated as being on the right side.
                if (fullPath.StartsWith(lPath, StringComparison.Ordinal))
                {
                    oldPath = _syncJob.LeftPath;
                    newPath = _syncJob.RightPath;
                }
                else
                {
                    oldPath = _syncJob.RightPath;
                    newPath = _syncJob.LeftPath;
                }
                if (oldPath.IsNullOrEmpty() || newPath.IsNullOrEmpty())
                {
                    return true;
                }
                // Example: with LeftPath "C:\A" and RightPath "D:\B", deleting "C:\A\x.txt" checks
                // "D:\B\x.txt"; if that still exists, the deletion counts as a change.
                string mirrorPath = fullPath.Replace(oldPath, newPath);
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(mirrorPath) && !Alphaleonis.Win32.Filesystem.File.Exists(mirrorPath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("IgnoredDeletedFromFileWatcher: " + fullPath, ex);
            }
            return false;
        }
        /// <summary>
        /// Drops events on the side that one-way sync never reads from, then classifies the change.
        /// A counted change clears the idle flag, so a Continuously job waits for the next
        /// WatchingIdle.
        /// </summary>
        protected virtual void OnFileSystemNotified(FileChangedEventArgs args)
        {
            FileSystemEventArgs fsArgs = args.Args as FileSystemEventArgs;
            if(fsArgs.IsNull())
            {
                return;
            }
            if(_syncJob.SyncOption.SyncType == Models.SyncType.LeftToRight)
            {
                if(fsArgs.FullPath.StartsWith(rPath, StringComparison.Ordinal))
                {
                    return;
                }
            }
            if (_syncJob.SyncOption.SyncType == Models.SyncType.RightToLeft)
            {
                if (fsArgs.FullPath.StartsWith(lPath, StringComparison.Ordinal))
                {
                    return;
                }
            }
            if (fsArgs.ChangeType == WatcherChangeTypes.Renamed)
            {
                _logger.DebugFormat("ChangeType:{0}, from {1} to {2}", fsArgs.ChangeType, fsArgs.FullPath, (fsArgs as RenamedEventArgs).OldFullPath);
            }
            else
            {
                _logger.DebugFormat("ChangeType:{0}, Path: {1}", fsArgs.ChangeType, fsArgs.FullPath);
            }

            bool fileChanged = false;
            switch (fsArgs.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                    fileChanged = !IgnoreDeletedFileSystem(fsArgs.FullPath);
                    break;
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Renamed:
                    fileChanged = !IgnoreChangedFileSystem(fsArgs.FullPath);
                    break;
                case WatcherChangeTypes.Changed:
                    // For Changed, directories are excluded and files pass the same ignore rules
                    // as creations.
                    fileChanged = FileSystemHelper.IsDirectory(fsArgs.FullPath) == false && !IgnoreChangedFileSystem(fsArgs.FullPath);    // Can't judge whether there is a file content change.
                    break;
                case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                    break;
            }
            if (fileChanged)
            {
                _isFileChangedIdle = false;
                _isFileChanged = true;
                _job.JobStatus.IsFileChanged = true;
            }
        }

        /// <summary>
        /// Only logs; the timer's effect on readiness comes through IsTimeReady and NextRunTime
        /// rather than this handler.
        /// </summary>
        private void TimerEventHandler(object sender, EventArgs e)
        {
            _logger.Debug("$$$$$$$$$$$$$$$$$$$$$$$$$[Sync][SyncJobRunner]TimerEventHandler()");
        }


        #endregion


    }

}
