/*
 * Drives a backup job's run cycle on top of a shared indexing service and a per-job backup
 * database. Init registers battery, disk and timer handlers and adds an indexing task; the task's
 * watcher events set the changed and idle flags that IsReadyToStart reads for continuous jobs. A
 * run goes through JobRunning_Init, JobRunning_GetFiles and JobRunning_Compare. Init opens the
 * database and checks the source volumes, rewriting stored paths and rebuilding the indexing task
 * when a drive root has moved. GetFiles forces a rescan and blocks until indexing signals
 * Completed or Error. Compare streams every indexed file through a comparison with the database
 * into a fresh file store, and JobRunning_End closes that store and the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alphaleonis.Win32.Filesystem;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;
using System.Linq;
using DeviceManage.Helper;
using DeviceManage.IntegratedModel;
using NorveTor;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Indexing;
using NorveTor.Database;
using NorveTor.Transfer;
using NorveTor.Event;
using NorveTor.Error;
using NorveTor.Cloud;
using Utilities.Common;
using Utilities.Extensions;

namespace NorveTor.Runner
{
    /// <summary>
    /// Subclasses supply CanAutoResume and the transfer itself. The class acts as the indexing
    /// task's state and watching callback, and through IgnoreDeletedFileSystem and
    /// IgnoreChangedFileSystem it filters watcher paths.
    /// </summary>
    public abstract class BackupJobRunner : JobRunner, IndexingTaskCallback, IndexingTaskWatchingCallback, IFileSystemWatcherFilter
    {
        #region member variables

        /// <summary>
        /// Not assigned in this class; InternalStop stops it when a subclass has set it.
        /// </summary>
        protected TransferTo _transferTo = null;
        protected IndexingService _indexingService = null;
        protected IndexingTask _indexingTask = null;
        /// <summary>
        /// Reset when GetFiles starts and set by OnTaskStateChanged on Completed or Error, or by
        /// Stop. WaitIndexFinished therefore returns on whichever of these comes first.
        /// </summary>
        private System.Threading.ManualResetEvent _indexingEvent = null;
        protected BackupDatabaseEx _database = null;
        protected BackupJob _bkJob = null;
        /// <summary>
        /// Set by JobRunning_Compare when the file store reports at least one changed file.
        /// JobRunning_AfterSuccessfulRunning creates a restore point only when it is true.
        /// </summary>
        protected bool _hasFileBackedup = false;
        /// <summary>
        /// A continuous job starts only when this and _isFileChangedIdle are both true. Both are
        /// cleared under lock(this) at the start of a run and again after indexing finishes.
        /// </summary>
        private bool _isFileChanged;
        /// <summary>
        /// Set by WatchingIdle and OutsideClosed events and by OnIndexingCompleted. A newly
        /// detected file-system change clears it, so the job waits for the next idle report before
        /// starting.
        /// </summary>
        private bool _isFileChangedIdle;

        /// <summary>
        /// unchecked is needed because the hexadecimal literal is above int.MaxValue. The cast
        /// keeps its bit pattern as a negative int, so it can be compared directly with
        /// FailedFile.HResult.
        /// </summary>
        private const int hResultFileInUse = unchecked((int)0x80070020);

        /// <summary>
        /// GUID to identify a list of files to be backedup, won't be changed during a backup action
        /// </summary>
        protected Guid _backupGUID = Guid.NewGuid();

        /// <summary>
        /// GUID to identify the cloud files to be stored. Will change everytime when new files are stored
        /// </summary>
        protected Guid _currentGUID = Guid.NewGuid();

        private TimerEvent _timerEvent = null;

        /// <summary>
        /// Counts OnIndexOneFile calls since the last Init. It is copied to JobStatus.IndexedFiles
        /// only now and then, to limit status updates.
        /// </summary>
        private long lTotalIndexedFiles = 0;
        /// <summary>
        /// Result slot for the check-change pass: HasFileChangedFromIndexFiles clears it, and
        /// FileFoundCallbackForCheckFileChange sets it when it finds a new or modified file.
        /// </summary>
        private bool _isNewOrModified;

        /// <summary>
        /// A new store is created for each run in JobRunning_Init, filled in JobRunning_Compare,
        /// and closed and set to null in JobRunning_End.
        /// </summary>
        protected IFileStore _transferFileStore;

        /// <summary>
        /// True while a pass enumerates indexed files against the database. FileChangedEventHandler
        /// drops watcher events during that time, so the pass's own reads do not mark the job as
        /// changed.
        /// </summary>
        private bool _isGettingFile;

        #endregion

        #region const define

        protected const int MAX_CACHED_DATABASE_COUNT = 1000;

        #endregion

        public BackupJobRunner(BackupJob job) : base(job)
        {
            // The constructor argument is already a BackupJob; this keeps a typed view of _job for
            // the schedule, target and source fields.
            _bkJob = _job as BackupJob;
        }

        /// <summary>
        /// Consulted by IsReadyToStart only when no schedule or change trigger fires and the last
        /// run ended with an error code other than ErrorOK.
        /// </summary>
        protected abstract bool CanAutoResume();

        #region override JobRunner

        /// <summary>
        /// Returns false unless the job is active, was not aborted by the user and is not
        /// license-limited. For example, a Daily job whose IsTimeReady is false, and whose last
        /// error was FileInUsed, is ready only if CanAutoResume says so.
        /// </summary>
        public override bool IsReadyToStart()
        {
            _logger.DebugFormat("IsReadyToStart LastErrorCode:{0}, Job={1}", _bkJob.Error.ErrorCode, _bkJob);
            bool isReady = false;
            if (_job.IsActived
                && _bkJob.Error.ErrorCode != ErrorCode.UserAbort
                && !_job.IsLicenseLimited
            )
            {
                bool isTimeOk = false;
                switch (_bkJob.JobScheduleOption.ScheduleType)
                {
                    // A manual job never becomes time-ready here; it can only be picked up again
                    // through CanAutoResume after an error.
                    case JobScheduleType.Manualy:
                        break;
                    case JobScheduleType.Daily:
                    case JobScheduleType.Weekly:
                    case JobScheduleType.Monthly:
                        isTimeOk = IsTimeReady(_bkJob.JobScheduleOption);
                        break;
                    case JobScheduleType.Continuously:
                        // For a non-online target with an ExtendJobTarget that is not a copy
                        // backup, continuous mode never triggers. Otherwise it triggers once a
                        // change has been seen and the watcher has reported idle.
                        if (_bkJob.JobTarget != JobTarget.Online && _bkJob.ExtendJobTarget != null && !_bkJob.ExtendJobTarget.IsCopyBackup)
                        {
                            isTimeOk = false;
                        }
                        else if (IsFileChangedReady())
                        {
                            isTimeOk = true;
                        }
                        break;
                    case JobScheduleType.DeviceConnected:
                        // _isTargetConnected: set by LogicalDiskChangedEventHandler, cleared when a run starts.
                        isTimeOk = _isTargetConnected;
                        break;
                }

                // A schedule or change trigger marks the run as schedule-triggered before the
                // toast check, because SendingToastDuringTransmission reads that flag.
                if (isTimeOk)
                {
                    isReady = true;
                    _isTriggeredBySchedule = true;
                    SendingToastDuringTransmission();
                }
                else if (_bkJob.Error.ErrorCode != ErrorCode.ErrorOK)
                {
                    isReady = CanAutoResume();
                }
            }

            _logger.DebugFormat("IsReadyToStart [{0}]", isReady);
            return isReady;
        }

        /// <summary>
        /// Order matters here: base init, then the database (created once), then the event handlers
        /// and timer, then a reset indexing event. After that a new indexing task is created, wired
        /// to this runner and added to the service. It returns false only when base.Init fails.
        /// </summary>
        public override bool Init(EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            _logger.Debug("Init");

            if (base.Init(evtDispatcher, jobRunnerStatusCallback) == false)
            {
                return false;
            }

            // The database object survives Uninit, so an Uninit/Init cycle inside JobRunning_Init
            // reuses the instance opened earlier in that run.
            if (_database == null)
            {
                CreateDatabase();
            }

            _evtDispatcher.addEventHandler(BatteryEvent.SharedInstance, BatteryEventHandler);
            _evtDispatcher.addEventHandler(LogicalDiskChangedEvent.SharedInstance, LogicalDiskChangedEventHandler);

            // Only Daily, Weekly and Monthly schedules get a timer; for other types this returns
            // null and just a debug line is logged.
            _timerEvent = CreateTimerBySchedule();
            if (_timerEvent != null)
            {
                _evtDispatcher.addEventHandler(_timerEvent, TimerEventHandler);
            }
            else
            {
                _logger.Debug(">>>>>>>>>>>>>>>>>>>_timerEvent is NULL!");
            }

            // The event is reused across Init calls; Reset keeps an earlier Set from releasing the
            // next WaitIndexFinished at once.
            if (_indexingEvent == null)
            {
                _indexingEvent = new System.Threading.ManualResetEvent(false);
            }
            else
            {
                _indexingEvent.Reset();
            }

            lTotalIndexedFiles = 0;
            _job.JobStatus.IndexedFiles = 0;

            // Stays true until OnTaskStateChanged reports Completed or Error, and Uninit also
            // clears it.
            _job.JobStatus.IsIndexing = true;
            _indexingService = IndexingService.SharedInstance;
            _indexingTask = _indexingService.NewTask(_bkJob);
            // Both callbacks and the FileChanged handler are attached before AddTask hands the
            // task to the service.
            _indexingTask.Callback = this;
            _indexingTask.WatchingCallback = this;
            _evtDispatcher.addEventHandler(_indexingTask.FileChanged, FileChangedEventHandler);

            _indexingService.AddTask(_indexingTask);

            // Failed files from the previous run are handed over so that files which failed
            // because they were in use get watched. The returned error code is not used here.
            if (_job.Error != null && _job.Error.FailedFileList != null)
            {
                ResolveTransferFailedFiles(_job.Error.FailedFileList);
            }
            _logger.Debug("indexingService.AddTask(indexingTask)");

            return true;
        }

        #region timer event

        /// <summary>
        /// Builds a timer for the job's NextRunTime when the schedule is Daily, Weekly or Monthly.
        /// For Manualy, Continuously and DeviceConnected it returns null.
        /// </summary>
        private TimerEvent CreateTimerBySchedule()
        {
            DateTime nextTime;
            var type = _bkJob.JobScheduleOption.ScheduleType;
            switch (type)
            {
                case JobScheduleType.Daily:
                case JobScheduleType.Weekly:
                case JobScheduleType.Monthly:
                    nextTime = _bkJob.NextRunTime;
                    break;
                default:
                    return null;
            }
            return TimerEvent.createTimerEvent(nextTime, false);
        }

        #endregion

        /// <summary>
        /// Setting the indexing event releases a JobRunning_GetFiles blocked in WaitIndexFinished,
        /// so a stopped run does not wait for indexing to finish.
        /// </summary>
        public override bool Stop(bool isStopForOtherJob)
        {
            bool ret = base.Stop(isStopForOtherJob);

            _indexingEvent?.Set();

            return ret;
        }

        protected virtual void InternalStop()
        {
            if (_transferTo != null)
            {
                _transferTo.Stop();
            }
        }

        /// <summary>
        /// Reverses Init: it detaches the handlers, closes the timer and removes the indexing task,
        /// all before base.Uninit runs. The database is left as it is.
        /// </summary>
        public override void Uninit()
        {
            _job.JobStatus.IsIndexing = false;

            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(BatteryEvent.SharedInstance, BatteryEventHandler);
                _evtDispatcher.removeEventHandler(LogicalDiskChangedEvent.SharedInstance, LogicalDiskChangedEventHandler);
            }

            if (_timerEvent != null)
            {
                _timerEvent.CloseEvent();
                if (_evtDispatcher != null)
                {
                    _evtDispatcher.removeEventHandler(_timerEvent, TimerEventHandler);
                }
            }
            // Cleared so that the next Init builds a new timer from the current NextRunTime.
            _timerEvent = null;

            if (_indexingTask != null)
            {
                if (_evtDispatcher != null)
                {
                    _evtDispatcher.removeEventHandler(_indexingTask.FileChanged, FileChangedEventHandler);
                }
                _indexingTask.Callback = null;
                // _indexingTask is set to null afterwards, which makes ResolveTransferFailedFiles
                // return ErrorOK until the next Init.
                _indexingService.RemoveTask(_indexingTask);
                _indexingTask = null;
            }

            base.Uninit();
            _logger.Debug("Uninit");
        }

        /// <summary>
        /// Starts a run with new GUIDs and cleared change flags. It then opens the database, checks
        /// pro features and sources, and creates the run's file store. Each failure sets
        /// _jobRunningErrorCode (and possibly _errorParameter1) and returns false before
        /// base.JobRunning_Init is reached.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            _backupGUID = Guid.NewGuid();
            _currentGUID = Guid.NewGuid();

            lock (this)
            {
                _job.JobStatus.IsFileChanged = false;
                _isFileChanged = false;
                _isFileChangedIdle = false;
                _hasFileBackedup = false;
            }
            SqliteError openError = _database.Open();
            if (openError != SqliteError.SQLITE_OK)
            {
                _jobRunningErrorCode = ErrorCode.DatabaseOperationError;
                _errorParameter1 = JobError.GetDatabaseErrorString(openError);
                _logger.DebugFormat("BackupJobRunner:JobRunning_Init:_database.Open() error: {0}, message: {1}", _jobRunningErrorCode, _errorParameter1);
                return false;
            }

            // check pro feature validation
            if (ProFeatureHelper.IsProFeatureOutOfDate(_bkJob))
            {
                _logger.Debug("HasProFeature BUT IsProFeatureEnable == false");

                // A null cloud instance gives null here, which is not true, so it is treated as
                // not signed in.
                if (GetCloudInstance()?.IsSignedIn != true)
                {   // Display log in link for not logged in
                    _jobRunningErrorCode = ErrorCode.NotLogin;
                }
                else
                {   // Display upgrade link for logged in users with out of date subscription
                    _jobRunningErrorCode = ErrorCode.SubscriptionOutOfDate;
                }

                return false;
            }

            Dictionary<string, string> changedVolumeInfos = new Dictionary<string, string>();

            // Source paths may be rewritten in place; changedVolumeInfos receives old root to new
            // root entries, for example "Z:\" to "Y:\".
            BackupSource missedBackupSource = CheckBackupSource(changedVolumeInfos);
            if (changedVolumeInfos.Count > 0)
            {
                if (_database != null)
                {
                    // Database paths are rewritten first. Uninit then Init discards the indexing
                    // task and creates a new one from the job, whose source paths were just
                    // updated. The dispatcher and callback are copied to locals so the same ones
                    // are passed back to Init.
                    UpdateDatabaseItemsWhenVolumeChanged(changedVolumeInfos);
                }

                var evtDisp = _evtDispatcher;
                var cb = _jobRunnerStatusCallback;
                Uninit();
                Init(evtDisp, cb);
            }

            // A missing source fails the run with its stored path as the error parameter, even
            // when other sources were remapped above.
            if (missedBackupSource != null)
            {
                _jobRunningErrorCode = ErrorCode.BackupSourceMissing;
                _errorParameter1 = missedBackupSource.SourcePath;
                return false;
            }

            // Each run gets its own store file, named from the job ID and the current ticks.
            string transferFileStoreFolder = GetFileStorePath();
            _transferFileStore = new FileStoreImpl(transferFileStoreFolder);
            _logger.DebugFormat("new HDDFileStoreImpl, {0}", transferFileStoreFolder);
            return base.JobRunning_Init();
        }

        /// <summary>
        /// Reset comes before ForceScanTask so that only a completion from this scan, or a Stop,
        /// releases the wait. The change flags are cleared after the wait, so changes reported
        /// while indexing are treated as covered by this run.
        /// </summary>
        protected override bool JobRunning_GetFiles()
        {
            _job.JobStatus.IsIndexing = true;
            _logger.Debug("JobRunning_GetFiles. Start");
            _indexingEvent.Reset();

            // Force update
            _logger.Debug("_indexingService.ForceScanTask. Start");
            _indexingService.ForceScanTask(_indexingTask);
            _logger.Debug("_indexingService.ForceScanTask. End");

            _logger.Debug("WaitIndexFinished. Start");
            // Wait Hash and get files finished
            WaitIndexFinished();
            _logger.Debug("WaitIndexFinished. End");

            lock (this)
            {
                _job.JobStatus.IsFileChanged = false;
                _isFileChanged = false;
                _isFileChangedIdle = false;
                _hasFileBackedup = false;
            }

            return true;
        }

        /// <summary>
        /// Returns false with the indexing service's last error and its file path when indexing
        /// failed. Otherwise, under lock(this), it brackets the enumeration with
        /// PrepareBackupDbFiles and CleanBackupDbFiles(false). InsertEnd is called after the last
        /// file is inserted into the store.
        /// </summary>
        protected override bool JobRunning_Compare()
        {
            _isGettingFile = true;
            lock (this)
            {
                string errorFilePath = string.Empty;

                ErrorCode indexingErrorCode = _indexingService.GetLastErrorCode(ref errorFilePath);
                if (indexingErrorCode != ErrorCode.ErrorOK)
                {
                    _jobRunningErrorCode = indexingErrorCode;
                    _errorParameter1 = errorFilePath;
                    return false;
                }

                DateTime dtBegin = DateTime.Now;
                _database.PrepareBackupDbFiles();

                // Get all indexed files
                _indexingService.GetIndexedFiles(_indexingTask, FileFoundCallbackForTransfer);
                // Called once after GetIndexedFiles has passed every file to
                // FileFoundCallbackForTransfer.
                _transferFileStore.InsertEnd();

                _database.CleanBackupDbFiles(false);

                _logger.DebugFormat("JobRunning_Compare, Use Time=[{0}]", DateTime.Now - dtBegin);

                // A store error is recorded as DatabaseOperationError with the SQLite error text
                // as the parameter.
                if (_transferFileStore.LastError != SqliteError.SQLITE_OK)
                {
                    _jobRunningErrorCode = ErrorCode.DatabaseOperationError;
                    _errorParameter1 = JobError.GetDatabaseErrorString(_transferFileStore.LastError);
                    _logger.DebugFormat("BackupJobRunner:JobRunning_Compare:_transferFileStore.LastError: {0}, message: {1}", _jobRunningErrorCode, _errorParameter1);
                }
            }

            _isGettingFile = false;

            // Any changed file means this run produces a new restore point when it succeeds.
            if (_transferFileStore.TotalChangedFileCount > 0)
            {
                _hasFileBackedup = true;
            }

            _logger.DebugFormat("JobRunning_Compare. TotalIndexedFileCount={0}, TotalIndexedFileSize={1}", _transferFileStore.TotalIndexedFileCount, _transferFileStore.TotalIndexedFileSize);
            _logger.DebugFormat("JobRunning_Compare. TotalChangedFileCount={0}, TotalChangedFileSize={1}", _transferFileStore.TotalChangedFileCount, _transferFileStore.TotalChangedFileSize);
            return true;
        }

        /// <summary>
        /// Publishes BackingUpAsScheduled only for a trigger-started run of a job that has a
        /// NextRunTime and has run before, so a job's first run shows no toast.
        /// </summary>
        protected void SendingToastDuringTransmission()
        {
            if (_isTriggeredBySchedule)
            {
                var nextTime = _bkJob.NextRunTime;
                if (_bkJob.NextRunTime > DateTime.MinValue && _bkJob.LastRunTime != DateTime.MinValue)
                {
                    ExtraEvent.SharedInstance.PublishEvent(new ExtraEventArgs()
                    {
                        ExtraEventType = ExtraEventType.BackingUpAsScheduled,
                        Job = _bkJob
                    });
                }
            }
        }

        /// <summary>
        /// For job ID 7 the result is FileStoreFolder\FileStore_7_&lt;ticks&gt;.db; the ticks keep
        /// each run's file name distinct.
        /// </summary>
        protected string GetFileStorePath()
        {
            string fileName = string.Format("FileStore_{0}_{1}.db", _job.JobID, DateTime.Now.Ticks);

            return Path.Combine(FolderDefine.FileStoreFolder, fileName);
        }

        /// <summary>
        /// A restore point is created only when JobRunning_Compare found changed files.
        /// </summary>
        protected override void JobRunning_AfterSuccessfulRunning(DateTime dtLastRunTime)
        {
            _job.LastRunTime = dtLastRunTime;

            if (_hasFileBackedup)
            {
                // Create versioning
                _job.JobStatus.OnCreateRestorePoint();
            }
        }

        /// <summary>
        /// Only logs; whether a scheduled job is due is decided in IsReadyToStart.
        /// </summary>
        private void TimerEventHandler(object sender, EventArgs e)
        {
            _logger.Debug("$$$$$$$$$$$$$$$$$$$$$$$$$[BackupJobRunner] TimerEventHandler()");
        }

        /// <summary>
        /// Re-arms the timer for the job's NextRunTime, releases the run's file store and closes
        /// the database opened in JobRunning_Init. For TargetPathIsNotAvailable it also fills the
        /// error parameters with the target path and job name.
        /// </summary>
        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            base.JobRunning_End(dtLastRunTime);

            _job.LastRunTime = dtLastRunTime;

            if (_timerEvent != null)
            {
                _timerEvent.ResetTimer(_bkJob.NextRunTime);
            }

            if (_transferFileStore != null)
            {
                _transferFileStore.Close();
                _transferFileStore = null;
            }

            if (_bkJob.Error != null && _bkJob.Error.ErrorCode == ErrorCode.TargetPathIsNotAvailable)
            {
                _bkJob.Error.Parameter1 = _bkJob.TargetPath;
                _bkJob.Error.Parameter2 = _bkJob.JobName;
            }

            _database.Close();
        }

        /// <summary>
        /// Waits with no timeout; it returns only after OnTaskStateChanged or Stop sets the event.
        /// </summary>
        private void WaitIndexFinished()
        {
            _indexingEvent.WaitOne();
        }

        /// <summary>
        /// Compares modification times with a 2-second tolerance. For example, UTC times of
        /// 10:00:00 and 10:00:02 differ by exactly 2 seconds, which is not a change; 10:00:03
        /// counts as a change. If either UTC value is before _dt1900, the local times are compared
        /// instead. The callers pass DateTime.MinValue for a missing local time, which then counts
        /// as changed against any real time.
        /// </summary>
        protected bool IsFileChanged(DateTime dtModifyUTC1, DateTime dtModifyUTC2, DateTime dtModifyLocal1, DateTime dtModifyLocal2)
        {
            if (dtModifyUTC1 < _dt1900 || dtModifyUTC2 < _dt1900)
            {
                // can't get utc time for a long time when local machine hibernate
                // use local time instead
                TimeSpan span = dtModifyLocal1 - dtModifyLocal2;
                if (Math.Abs(span.TotalSeconds) > 2)
                {   // tolerance is 2 seconds
                    return true;
                }
            }
            else
            {
                // use UTC time
                // ignore time difference caused by File Daylight Saving Time
                TimeSpan span = dtModifyUTC1 - dtModifyUTC2;
                if (Math.Abs(span.TotalSeconds) > 2)
                {   // tolerance is 2 seconds
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tracks the arrival and removal of the job's target disk, matched by volume serial
        /// number. When the disk returns under a different root, the target path and disk details
        /// are moved to it; for example, E:\Backup\Job becomes F:\Backup\Job.
        /// </summary>
        private void LogicalDiskChangedEventHandler(object sender, EventArgs e)
        {
            _logger.DebugFormat("LogicalDiskChangedEventHandler Job: {0}", _job.JobName);
            if (_bkJob.IsNull() || _bkJob.TargetPathInfo.IsNull())
            {
                return;
            }

            LogicalDiskEventArgs args = e as LogicalDiskEventArgs;
            if (args.IsNull() || args.LogicalDiskDevice.IsNull())
            {
                return;
            }
            _logger.Debug(args.ToString());

            _logger.DebugFormat("job target info: {0}",
                _bkJob.TargetPathInfo.IsNull() ? "target info is NULL" :
                "target VolumeSerialNumber is " + _bkJob.TargetPathInfo.VolumeSerialNumber);
            // An ordinal, case-sensitive comparison of the serial numbers.
            if (String.Compare(_bkJob.TargetPathInfo.VolumeSerialNumber, args.LogicalDiskDevice.VolumeSerialNumber) == 0)
            {
                switch (args.Type)
                {
                    case DeviceEventType.Added:
                        {
                            string rootPath = Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(_bkJob.TargetPath);
                            string newRoot = Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(args.LogicalDiskDevice.DeviceID);
                            if (String.Compare(rootPath, newRoot, true) != 0)
                            {
                                // string.Replace swaps every occurrence of the old root text in
                                // the path, not only the leading one.
                                _bkJob.TargetPath = _bkJob.TargetPath.Replace(rootPath, newRoot);
                                _bkJob.TargetPathInfo.DiskDescription = args.LogicalDiskDevice.Description;
                                _bkJob.TargetPathInfo.DriveType = args.LogicalDiskDevice.DriveType;
                                _bkJob.TargetPathInfo.ProviderName = args.LogicalDiskDevice.ProviderName;
                                _bkJob.TargetPathInfo.VolumeName = args.LogicalDiskDevice.VolumeName;
                                _bkJob.TargetPathInfo.VolumeSerialNumber = args.LogicalDiskDevice.VolumeSerialNumber;
                            }
                            _isTargetConnected = true;
                        }
                        break;
                    case DeviceEventType.Removed:
                        {
                            _isTargetConnected = false;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only while the job is running. When IsNeedStopJobByBatteryStatus asks for a stop,
        /// any active transfer is stopped and the run's error code becomes BatteryLow.
        /// </summary>
        private void BatteryEventHandler(object sender, EventArgs e)
        {
            _logger.DebugFormat("BatteryEventHandler Job: {0}", _job.JobName);
            BatteryEventArgs args = e as BatteryEventArgs;
            if (args != null)
            {
                _logger.DebugFormat("BatteryEventHandler, Plugged:{0}, Remain:{1}, HasBattery:{2} ", args.Plugged, args.Remain, args.HasBattery);
                if (_job.JobStatus.RunningState == JobState.Running)
                {
                    bool isStop = IsNeedStopJobByBatteryStatus(args);
                    if (isStop && _transferTo != null)
                    {
                        InternalStop();
                    }
                    if (isStop)
                    {
                        _jobRunningErrorCode = ErrorCode.BatteryLow;
                    }
                }
            }
        }

        /// <summary>
        /// Events are dropped while a pass is enumerating files; the rest are handled under
        /// lock(this). An OutsideClosed event sets both the changed and the idle flags, so a
        /// continuous job can become ready straight away.
        /// </summary>
        private void FileChangedEventHandler(object sender, EventArgs e)
        {
            FileChangedEventArgs args = e as FileChangedEventArgs;
            if (args == null)
            {
                return;
            }

            if (_isGettingFile)
            {
                return;
            }
            _logger.DebugFormat("FileChangedEventHandler Job: {0}, Type: {1}", _job.JobName, args.Type);
            lock (this)
            {
                switch (args.Type)
                {
                    case FileChangedEventTypes.FileSystem:
                        OnFileSystemNotified(args);
                        break;
                    case FileChangedEventTypes.WatchingIdle:
                        _isFileChangedIdle = true;
                        break;
                    case FileChangedEventTypes.OutsideClosed:
                        FileOutsideClosedEventArgs outsideClosedArgs = args.Args as FileOutsideClosedEventArgs;
                        if (outsideClosedArgs != null)
                        {
                            _logger.DebugFormat("OutsideClosed {0}, {1}", outsideClosedArgs.FullName, args.Type);
                            _isFileChangedIdle = true;
                            _isFileChanged = true;
                        }
                        else
                        {
                            _logger.Debug("FileOutsideClosedEventArgs is NULL");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// An empty path, or a file name starting with "~$", is ignored. An exception while reading
        /// the path is logged and the deletion is then counted.
        /// </summary>
        public bool IgnoreDeletedFileSystem(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return true;
            }
            try
            {
                FileInfo fi = new FileInfo(fullPath);
                if (fi.Name.StartsWith("~$"))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("IgnoredDeletedFromFileWatcher: " + fullPath, e);
            }
            return false;
        }

        /// <summary>
        /// Ignores empty paths and hidden files whose names start with "~$". It also ignores files
        /// whose creation time passes _timeCost.WithinInterval, and paths of unknown type
        /// (IsDirectory null) whose names start with "~$". Exceptions are logged and the change is
        /// counted.
        /// </summary>
        public bool IgnoreChangedFileSystem(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return true;
            }
            try
            {
                var isDir = FileSystemHelper.IsDirectory(fullPath);
                if (isDir == false)
                {
                    FileInfo fi = new FileInfo(fullPath);
                    if ((fi.Attributes & FileAttributes.Hidden) != 0 && fi.Name.StartsWith("~$"))
                    {
                        return true;
                    }

                    if (_timeCost.WithinInterval(fi.CreationTime))
                    {
                        return true;
                    }
                }
                else if (isDir == null && (new FileInfo(fullPath)).Name.StartsWith("~$"))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("IgnoredChangedFromFileWatcher: " + fullPath, e);
            }
            return false;
        }

        /// <summary>
        /// Called under lock(this) from FileChangedEventHandler. Deletions use the deleted-path
        /// filter, while creations and renames use the changed-path filter. Changed events count
        /// only for paths known to be files, so directory timestamp updates and unknown paths are
        /// ignored.
        /// </summary>
        protected virtual void OnFileSystemNotified(FileChangedEventArgs args)
        {
            FileSystemEventArgs arg = args.Args as FileSystemEventArgs;
            if (arg.IsNull())
            {
                return;
            }

            // process change
            bool isDetected = false;
            
            if (arg.ChangeType == WatcherChangeTypes.Renamed)
            {
                RenamedEventArgs renamedArg = arg as RenamedEventArgs;
                _logger.DebugFormat("ChangeType {0} from {1} to {2}", arg.ChangeType, arg.FullPath, renamedArg.OldFullPath);
            }
            else
            {
                _logger.DebugFormat("ChangeType {0}, Path: {1}", arg.ChangeType, arg.FullPath);
            }
            
            switch (arg.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                    isDetected = !IgnoreDeletedFileSystem(arg.FullPath);
                    break;
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Renamed:
                    isDetected = !IgnoreChangedFileSystem(arg.FullPath);
                    break;
                case WatcherChangeTypes.Changed:
                    var isDir = FileSystemHelper.IsDirectory(arg.FullPath);
                    isDetected = isDir == false && !IgnoreChangedFileSystem(arg.FullPath);
                    break;
                default:
                    break;
            }
            // A detected change clears the idle flag, so a continuous job waits for the next
            // WatchingIdle or OutsideClosed event before IsReadyToStart accepts it.
            if (isDetected)
            {
                _isFileChangedIdle = false;
                _isFileChanged = true;
                _job.JobStatus.IsFileChanged = true;
            }
        }

        #endregion


        #region IndexingTaskCallback

        /// <summary>
        /// Events from any task other than the current _indexingTask are ignored. Any exception is
        /// logged and not rethrown to the indexing service.
        /// </summary>
        public void OnTaskStateChanged(IndexingTask task, IndexingState state)
        {
            try
            {
                _logger.DebugFormat("Indexing task state [{0}] for [{1}]", state, task.Job.JobName);
                if (!ReferenceEquals(_indexingTask, task))
                {
                    _logger.DebugFormat("OnTaskStateChanged, Not the same index task callback [{0}] for [{1}]", task, _indexingTask);
                    return;
                }

                // While a run is active, the change check is skipped, because JobRunning_Compare
                // does its own full pass.
                if (state == IndexingState.Completed && _job.JobStatus.RunningState != JobState.Running)
                {
                    OnIndexingCompleted();
                }

                // Error releases the wait just like Completed, and JobRunning_Compare then reads
                // the service's last error code.
                if (state == IndexingState.Completed || state == IndexingState.Error)
                {
                    _job.JobStatus.IsIndexing = false;
                    _indexingEvent.Set();
                }
                _logger.DebugFormat("Indexing task state IsIndexing={0}", _job.JobStatus.IsIndexing);
            }
            catch (Exception ex)
            {
                _logger.Error("Backup OnTaskStateChanged Failed", ex);
            }
        }

        /// <summary>
        /// Publishes the count at the 1st file and then at every 50th (50, 100, ...). After 120
        /// files the status shows 100 until the 150th arrives or Init resets it.
        /// </summary>
        public void OnIndexOneFile(IndexingTask task, IndexingFile file)
        {
            lTotalIndexedFiles++;
            if (lTotalIndexedFiles == 1 || lTotalIndexedFiles % 50 == 0)
            {
                _job.JobStatus.IndexedFiles = lTotalIndexedFiles;
            }
        }

        /// <summary>
        /// Runs the full change-check pass first, then checks under lock(this) that no run has
        /// started meanwhile. Only then does it set the change and idle flags and notify the status
        /// callback.
        /// </summary>
        protected void OnIndexingCompleted()
        {
            _logger.DebugFormat("OnIndexingCompleted, Job:{0}", _job);
            bool hasFileChangedFromIndex = HasFileChangedFromIndexFiles();
            lock (this)
            {
                if (_job.JobStatus.RunningState != JobState.Running)
                {
                    if (hasFileChangedFromIndex)
                    {
                        _logger.Debug("OnIndexingCompleted, Has File Changed");
                        _job.JobStatus.IsFileChanged = true;
                        _isFileChangedIdle = true;
                        _isFileChanged = true;
                        _jobRunnerStatusCallback.OnJobIndexingCompleted(this);
                    }
                }
            }
        }

        #endregion

        #region IndexingTaskWatchingCallback

        /// <summary>
        /// Only logs watcher events for the task; the flags are changed in FileChangedEventHandler.
        /// </summary>
        public void OnTaskFileChanged(NorveTor.Indexing.IndexingTask task, FileChangedEventArgs e)
        {
            switch (e.Type)
            {
                case FileChangedEventTypes.FileSystem:
                    {
                        FileSystemEventArgs fsEvtArgs = e.Args as FileSystemEventArgs;
                        if (fsEvtArgs.ChangeType == WatcherChangeTypes.Renamed)
                        {
                            RenamedEventArgs renamedArgs = e.Args as RenamedEventArgs;
                            _logger.DebugFormat("Job [{0}] File [{1}] from [{2}] to [{3}]", task.Job.JobName, fsEvtArgs.ChangeType, fsEvtArgs.FullPath, renamedArgs.OldFullPath);
                        }
                        else
                        {
                            _logger.DebugFormat("Job [{0}] File [{1}] [{2}]", task.Job.JobName, fsEvtArgs.ChangeType, fsEvtArgs.FullPath);
                        }
                    }
                    break;
                case FileChangedEventTypes.WatchingIdle:
                    _logger.DebugFormat("Job [{0}] [{1}]", task.Job.JobName, e.Type);
                    break;
                case FileChangedEventTypes.OutsideClosed:
                    {
                        FileOutsideClosedEventArgs fsEvtArgs = e.Args as FileOutsideClosedEventArgs;
                        _logger.DebugFormat("Job [{0}] File [{1}] [{2}]", task.Job.JobName, fsEvtArgs.FullName, e.Type);
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// A case-insensitive linear search of _failedFileList by path.
        /// </summary>
        protected bool IsFailedFile(string filePath)
        {
            bool ret = false;
            foreach (var failedFile in _failedFileList)
            {
                if (String.Compare(failedFile.FilePath, filePath, true) == 0)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Marks each indexed file as new, changed or unchanged against its database row and
        /// inserts every file into the run's store, whether or not it changed. Returning false
        /// stops the enumeration once the run is cancelled.
        /// </summary>
        private bool FileFoundCallbackForTransfer(Object sender, IndexingFile oneFile)
        {
            bool canContinue = true;

            if (oneFile == null)
            {
                return canContinue;
            }

            // judge the file state
            // check whether it's changed
            bool isChanged = false;

            BackupDbFile dbFile = null;

            // The database lookup key is the lower-cased full path.
            string filePath = oneFile.FullName.ToLower();
            dbFile = _database.GetFile(filePath);
            if (dbFile == null)
            {
                oneFile.IsNewAdd = true;
                isChanged = true;
            }
            else
            {
                // Online targets also count a file as changed when its row is not Backedup or has
                // no stored backed-up file ID. For example, a file with matching size and time but
                // an empty BackedupFileId is sent again.
                if (_bkJob.JobTarget == JobTarget.Online)
                {
                    if (oneFile.Length != dbFile.LocalFileSize || IsFileChanged(oneFile.ModificationTime, dbFile.ModiticationTime, oneFile.ModificationTime.ToLocalTime(), dbFile.ModiticationTimeLocal.HasValue ? dbFile.ModiticationTimeLocal.Value : DateTime.MinValue))
                    {
                        isChanged = true;
                    }
                    if (dbFile.LocalFileState != LocalFileState.Backedup || String.IsNullOrEmpty(dbFile.BackedupFileId))
                    {
                        isChanged = true;
                    }
                }
                else
                {
                    if (dbFile.LocalFileState != LocalFileState.Backedup || oneFile.Length != dbFile.LocalFileSize ||
                       IsFileChanged(oneFile.ModificationTime, dbFile.ModiticationTime, oneFile.ModificationTime.ToLocalTime(), dbFile.ModiticationTimeLocal.HasValue ? dbFile.ModiticationTimeLocal.Value : DateTime.MinValue))
                    {
                        isChanged = true;
                    }
                }
            }

            if (isChanged)
            {
                oneFile.IsChanged = true;
            }
            else
            {
                oneFile.IsChanged = false;
            }

            // Existing rows pass their backed-up file ID and database ID through the store, so
            // later steps can update the row instead of inserting a new one.
            if (oneFile != null && dbFile != null)
            {
                oneFile.TargetID = dbFile.BackedupFileId;
                oneFile.TransferDbId = dbFile.Id;
            }

            _transferFileStore.Insert(oneFile);

            if (_isCancelled)
            {
                canContinue = false;
            }

            return canContinue;
        }

        /// <summary>
        /// Uses the same local rule as the transfer pass, without the online file ID check. It
        /// returns false at the first new or changed file to end the enumeration early, and it
        /// inserts nothing into the store.
        /// </summary>
        private bool FileFoundCallbackForCheckFileChange(Object sender, IndexingFile oneFile)
        {
            bool canContinue = true;
            bool isChanged = false;
            if (oneFile == null)
            {
                return canContinue;
            }

            BackupDbFile dbFile = null;

            string filePath = oneFile.FullName.ToLower();
            dbFile = _database.GetFile(filePath);
            if (dbFile == null)
            {
                isChanged = true;
            }
            else
            {
                if (dbFile.LocalFileState != LocalFileState.Backedup || oneFile.Length != dbFile.LocalFileSize ||
                        IsFileChanged(oneFile.ModificationTime, dbFile.ModiticationTime, oneFile.ModificationTime.ToLocalTime(), dbFile.ModiticationTimeLocal.HasValue ? dbFile.ModiticationTimeLocal.Value : DateTime.MinValue))
                {
                    isChanged = true;
                }
            }

            if (isChanged)
            {
                canContinue = false;
                _isNewOrModified = true;
            }

            return canContinue;
        }

        /// <summary>
        /// Runs the check-change pass under lock(this), with _isGettingFile suppressing watcher
        /// events. It brackets the pass with PrepareBackupDbFiles and CleanBackupDbFiles(true),
        /// where JobRunning_Compare passes false.
        /// </summary>
        private bool HasFileChangedFromIndexFiles()
        {
            _logger.Info("HasFileChangedFromIndexFiles Enter");
            _isGettingFile = true;
            lock (this)
            {
                DateTime time1 = DateTime.Now;

                _isNewOrModified = false;

                _database.PrepareBackupDbFiles();

                // Get all indexed files
                _indexingService.GetIndexedFiles(_indexingTask, FileFoundCallbackForCheckFileChange);

                _database.CleanBackupDbFiles(true);

                _logger.InfoFormat("HasFileChangedFromIndexFiles Leave, isNewOrModified={0}", _isNewOrModified);
                _logger.DebugFormat("HasFileChangedFromIndexFiles, Use Time=[{0}]", DateTime.Now - time1);
            }
            _isGettingFile = false;
            return _isNewOrModified;
        }

        /// <summary>
        /// Only continuous jobs need both a change and an idle report; any other schedule type
        /// returns true.
        /// </summary>
        private bool IsFileChangedReady()
        {
            bool ret = false;
            if (_bkJob.JobScheduleOption.ScheduleType == JobScheduleType.Continuously)
            {
                if (_isFileChanged && _isFileChangedIdle)
                {
                    ret = true;
                }
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Files that failed with the in-use HRESULT are handed to the indexing task to watch until
        /// they are closed, and the result is then FileInUsed. An empty list, or no indexing task,
        /// gives ErrorOK.
        /// </summary>
        protected override ErrorCode ResolveTransferFailedFiles(List<FailedFile> failedFileList)
        {
            if (failedFileList.Count == 0 || _indexingTask == null)
            {
                return ErrorCode.ErrorOK;
            }
            var ret = ErrorCode.ErrorOK;

            bool exist = false;
            foreach (var item in failedFileList)
            {                
                if (item.HResult == hResultFileInUse)
                {
                    _indexingTask.WatchOutsideOpenedFile(item.FilePath);
                    exist = true;
                }
            }
            if (exist)
            {
                ret = ErrorCode.FileInUsed;
            }
            return ret;
        }

        /// <summary>
        /// Checks only Removable and Network sources; other drive types pass unchecked. It returns
        /// the last source found missing and rewrites moved source roots in place, recording old
        /// root to new root. For example, a source Z:\Docs mapped from a UNC share that is now
        /// mapped at Y: becomes Y:\Docs, and "Z:\" maps to "Y:\".
        /// </summary>
        protected BackupSource CheckBackupSource(Dictionary<string, string> changedVolumeInfos)
        {
            if (_bkJob == null || _bkJob.SourceList == null || _bkJob.SourceList.Count == 0)
                return null;

            _logger.Info("CheckBackupSource Start");
            string providerName = string.Empty;
            string name = string.Empty;

            BackupSource missedBackupSource = null;

            Dictionary<string, Dictionary<string, string>> allLogicalDisk = LogicalDiskHelper.GetAllLogicalDisk();
            foreach (BackupSource source in _bkJob.SourceList)
            {
                string sourceRoot = Directory.GetDirectoryRoot(source.SourcePath);
                if (source.DriveType == DriveType.Removable || source.DriveType == DriveType.Network)
                {
                    // For a UNC source path, the host name must equal the stored ProviderName; a
                    // mismatch marks the source as missing and stops the scan.
                    if (Utility.IsNetworkPath(source.SourcePath))
                    {
                        providerName = string.Empty;
                        providerName = Utility.GetHostNameFromNetworkPath(source.SourcePath);
                        if (String.Compare(source.ProviderName, providerName, true) == 0)
                        {
                            continue;
                        }
                        else
                        {
                            // Wrong source here
                            missedBackupSource = source;
                            break;
                        }
                    }
                    // A UNC provider name marks a mapped drive: the logical disk with the same
                    // provider is found, and its drive name becomes the new root. When no such
                    // disk exists, the source is marked missing and the loop goes on to the next
                    // source.
                    if (Utility.IsNetworkPath(source.ProviderName))
                    {
                        bool sAvailable = false;
                        foreach (String key in allLogicalDisk?.Keys)
                        {
                            Dictionary<string, string> infos = allLogicalDisk[key];

                            providerName = string.Empty;
                            name = string.Empty;
                            if (infos.ContainsKey("ProviderName"))
                            {
                                providerName = infos["ProviderName"];
                            }
                            if (infos.ContainsKey("Name"))
                            {
                                name = infos["Name"];
                            }

                            if (String.Compare(providerName, source.ProviderName, true) == 0)
                            {
                                // A trailing backslash is added so that "Y:" becomes "Y:\", the
                                // same form GetDirectoryRoot returns for sourceRoot.
                                if (!name.EndsWith("\\"))
                                {
                                    name += "\\";
                                }
                                if (!source.SourcePath.StartsWith(name))
                                {
                                    string newPath = source.SourcePath.Replace(sourceRoot, name);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, FromRoot{0} To:{1}", sourceRoot, name);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, Path from:{0} to:{1}", source.SourcePath, newPath);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, ProviderName:{0}", source.ProviderName);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, VolumeName:{0}", source.VolumeName);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, VolumeSerialNumber:{0}", source.VolumeSerialNumber);
                                    _logger.InfoFormat("VolumeChnaged BackupSource, DiskDescription:{0}", source.DiskDescription);
                                    source.SourcePath = newPath; // replace to the one with correct connected driver path
                                    if (!changedVolumeInfos.ContainsKey(sourceRoot))
                                    {
                                        changedVolumeInfos.Add(sourceRoot, name);
                                    }
                                }
                                sAvailable = true;
                                break;
                            }
                        }

                        if (!sAvailable)
                        {
                            missedBackupSource = source;

                        }
                    }
                    else
                    {
                        // For the network mapped drive
                        bool sAvailable = false;
                        string newRoot = string.Empty;
                        string serialNumber = string.Empty;
                        var devices = allLogicalDisk.Keys;
                        IList<string> networkDevices = new List<string>();
                        foreach (String key in devices)
                        {
                            name = string.Empty;
                            Dictionary<string, string> infos = allLogicalDisk[key];

                            if (infos.ContainsKey("VolumeSerialNumber"))
                            {
                                serialNumber = infos["VolumeSerialNumber"];
                            }
                            if (infos.ContainsKey("Name"))
                            {
                                name = infos["Name"];
                            }

                            switch (source.DriveType)
                            {
                                case DriveType.Removable:
                                    {
                                        if (String.Compare(serialNumber, source.VolumeSerialNumber, true) == 0)
                                        {
                                            sAvailable = true;
                                        }
                                    }
                                    break;
                                case DriveType.Network:
                                    {
                                        providerName = string.Empty;
                                        if (infos.ContainsKey("ProviderName"))
                                        {
                                            providerName = infos["ProviderName"];
                                        }
                                        if (String.Compare(serialNumber, source.VolumeSerialNumber, true) == 0
                                            && String.Compare(providerName, source.ProviderName, true) == 0)
                                        {
                                            string deviceName = name;
                                            if (!deviceName.EndsWith("\\"))
                                            {
                                                deviceName = deviceName + "\\";
                                            }
                                            if (String.Compare(sourceRoot, deviceName) == 0)
                                            {
                                                sAvailable = true;
                                            }
                                            else
                                            {
                                                if(!string.IsNullOrWhiteSpace(name))
                                                {
                                                    networkDevices.Add(name);
                                                }                                                
                                            }
                                        }
                                    }
                                    break;
                            }

                            if (sAvailable)
                            {
                                newRoot = name;
                                break;
                            }
                        }
                        // With no disk at the original root, a network source falls back to the
                        // first candidate, which is then treated as its new root.
                        if (!sAvailable && source.DriveType == DriveType.Network && networkDevices.Count>0)
                        {
                            newRoot = networkDevices.First();
                            sAvailable = true;
                        }
                        if (!sAvailable)
                        {
                            missedBackupSource = source;
                            _logger.InfoFormat("Missing BackupSource, Path:{0}", source.SourcePath);
                            _logger.InfoFormat("Missing BackupSource, ProviderName:{0}", source.ProviderName);
                            _logger.InfoFormat("Missing BackupSource, VolumeName:{0}", source.VolumeName);
                            _logger.InfoFormat("Missing BackupSource, VolumeSerialNumber:{0}", source.VolumeSerialNumber);
                            _logger.InfoFormat("Missing BackupSource, DiskDescription:{0}", source.DiskDescription);
                            // Unlike the mapped-drive branch, this stops checking the remaining
                            // sources.
                            break;
                        }
                        else
                        {
                            // The path and the changed-roots map are updated only when the found
                            // root differs from the current one.
                            if (!PathHelper.IsDirEqual(newRoot, sourceRoot))
                            {
                                if (!newRoot.EndsWith("\\"))
                                {
                                    newRoot += "\\";
                                }
                                _logger.InfoFormat("VolumeChnaged BackupSource, FromRoot{0} To:{1}", sourceRoot, newRoot);
                                _logger.InfoFormat("VolumeChnaged BackupSource, Path:{0}", source.SourcePath);
                                _logger.InfoFormat("VolumeChnaged BackupSource, ProviderName:{0}", source.ProviderName);
                                _logger.InfoFormat("VolumeChnaged BackupSource, VolumeName:{0}", source.VolumeName);
                                _logger.InfoFormat("VolumeChnaged BackupSource, VolumeSerialNumber:{0}", source.VolumeSerialNumber);
                                _logger.InfoFormat("VolumeChnaged BackupSource, DiskDescription:{0}", source.DiskDescription);
                                source.SourcePath = source.SourcePath.Replace(sourceRoot, newRoot);
                                if (!changedVolumeInfos.ContainsKey(sourceRoot))
                                {
                                    changedVolumeInfos.Add(sourceRoot, newRoot);
                                }
                            }
                        }
                    }
                }
            }

            _logger.Info("CheckBackupSource End");
            return missedBackupSource;
        }

        /// <summary>
        /// Finds the cloud account by the job's online target and its configured user email.
        /// </summary>
        protected IMyCloud GetCloudInstance()
        {
            BackupJob bkJob = _job as BackupJob;
            return CloudManager.Instance.FindCloudByEmail(bkJob.ExtendJobTarget.OnlineTarget, bkJob.Option.OnlineUserEmail);
        }

        #region do job

        /// <summary>
        /// Only constructs the database for the job ID; JobRunning_Init opens it and JobRunning_End
        /// closes it.
        /// </summary>
        private void CreateDatabase()
        {
            _database = new BackupDatabaseEx(_job.JobID);
        }

        /// <summary>
        /// Builds a row for a file that has not been backed up: state WaitingForUpload, backed-up
        /// size 0 and LastBackedupTime set to DateTime.MinValue.
        /// </summary>
        protected BackupDbFile FromLocalFileInfo(IndexingFile fileInfo)
        {
            BackupDbFile dbFile = new BackupDbFile()
            {
                LocalFilePath = fileInfo.FullName,
                LocalFileSize = fileInfo.Length,

                MediaType = MediaType.None,
                BackedupFileSize = 0,// default not backedup
                LocalFileState = LocalFileState.WaitingForUpload,
                LastBackedupTime = DateTime.MinValue,
                ModiticationTime = fileInfo.ModificationTime,
                CreationTime = fileInfo.CreationTime
            };

            return dbFile;
        }

        /// <summary>
        /// The local modification and creation times are used when present; otherwise the stored
        /// times are used.
        /// </summary>
        protected TransferItem FromDbFile(BackupDbFile dbFile)
        {
            TransferItem item = new TransferItem()
            {
                PathFrom = dbFile.LocalFilePath,
                CloudId = dbFile.BackedupFileId,

                Name = Path.GetFileName(dbFile.LocalFilePath),
                Size = dbFile.LocalFileSize,
                IsDir = false,
                ItemModifyTime = dbFile.ModiticationTimeLocal == null ? dbFile.ModiticationTime : dbFile.ModiticationTimeLocal.Value,
                ItemCreationTime = dbFile.CreationTimeLocal == null ? dbFile.CreationTime : dbFile.CreationTimeLocal.Value
            };
            return item;
        }

        protected TransferItem FromIndexFile(IndexingFile indexFile)
        {
            TransferItem item = new TransferItem()
            {
                PathFrom = indexFile.FullName,

                Name = Path.GetFileName(indexFile.FullName),
                Size = indexFile.Length,
                IsDir = false,
                ItemModifyTime = indexFile.ModificationTime,
                ItemCreationTime = indexFile.CreationTime
            };
            return item;
        }

        /// <summary>
        /// The row is marked Backedup with the item's cloud ID, but its backed-up size is left at
        /// 0.
        /// </summary>
        protected BackupDbFile FromTransferItem(TransferItem item)
        {
            BackupDbFile dbFile = new BackupDbFile()
            {
                BackedupFileId = item.CloudId,
                LocalFilePath = item.PathFrom,
                LocalFileSize = item.Size,

                MediaType = MediaType.None,
                BackedupFileSize = 0,// not backedup
                LocalFileState = LocalFileState.Backedup,
                LastBackedupTime = item.LastBackupTime,
                ModiticationTime = item.ItemModifyTime,
                CreationTime = item.ItemCreationTime
            };
            return dbFile;
        }

        /// <summary>
        /// Writes uploaded items back to the database, with both sizes set to the item size. New
        /// items are inserted; the others update the row whose ID the item carries.
        /// </summary>
        protected void UpdateTransferredItems(IList<TransferItem> items)
        {
            _logger.Debug("UpdateTransferredItems");
            IList<BackupDbFile> dbList = new List<BackupDbFile>();
            foreach (TransferItem item in items)
            {
                BackupDbFile dbFile = new BackupDbFile();
                dbFile.LocalFilePath = item.PathFrom;
                dbFile.LastBackedupTime = item.LastBackupTime;
                dbFile.LocalFileSize = dbFile.BackedupFileSize = item.Size;
                dbFile.BackedupFileId = item.CloudId;
                dbFile.LocalFileState = LocalFileState.Backedup;
                dbFile.ModiticationTime = item.ItemModifyTime;
                dbFile.CreationTime = item.ItemCreationTime;
                if (item.IsNew)
                {
                    // The list is cleared each time, so every InsertFiles call receives exactly
                    // one row.
                    dbList.Clear();
                    dbList.Add(dbFile);
                    _database.InsertFiles(dbList);
                }
                else
                {
                    dbFile.Id = item.TranferDbID;
                    _database.UpdateOneFile(dbFile);
                }
                _logger.DebugFormat("Items Uploaded: From={0}, To={1}, Size={2}", item.PathFrom, item.PathTo, dbFile.LocalFileSize);
            }
        }

        /// <summary>
        /// Collects the affected rows for every moved root first, then rewrites and saves each row.
        /// For example, with "E:\" mapped to "F:\", E:\Docs\a.txt becomes F:\Docs\a.txt. An
        /// exception is logged, and any rows not yet updated keep their old paths.
        /// </summary>
        protected void UpdateDatabaseItemsWhenVolumeChanged(Dictionary<string, string> volumeInfos)
        {
            DateTime dtBegin = DateTime.Now;
            _logger.Debug("UpdateDatabaseItemsWhenVolumeChanged Start");
            try
            {
                var infos = new List<VolumeChangedItem>();

                foreach (var row in volumeInfos)
                {
                    var startWith = _database.GetFilesStartWith(row.Key);

                    VolumeChangedItem volumeInfo = new VolumeChangedItem()
                    {
                        oldRoot = row.Key,
                        newRoot = row.Value,
                        dbFiles = startWith.ToList()
                    };

                    infos.Add(volumeInfo);
                }

                foreach (var info in infos)
                {
                    foreach (var dbModel in info.dbFiles)
                    {
                        dbModel.LocalFilePath = dbModel.LocalFilePath.Replace(info.oldRoot, info.newRoot);
                        _database.UpdateOneFile(dbModel);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("UpdateDatabaseItemsWhenVolumeChanged", ex);
            }
            _logger.DebugFormat("UpdateDatabaseItemsWhenVolumeChanged End, TIme={0}", DateTime.Now - dtBegin);
        }

        /// <summary>
        /// Holds one moved root together with the database rows whose paths started with it.
        /// </summary>
        class VolumeChangedItem
        {
            public string oldRoot { get; set; }
            public string newRoot { get; set; }
            public List<BackupDbFile> dbFiles { get; set; }
        }

        /// <summary>
        /// Loads every row of context.Files into a dictionary keyed by ID, copies the backup fields
        /// from each matching item onto the loaded entity, and saves once. If cancellation cuts the
        /// load short, items whose rows were not loaded are skipped.
        /// </summary>
        protected void UpdateDatabaseItems(BackupDatabaseContext context, IList<BackupDbFile> items)
        {
            _logger.Debug("UpdateTransferredItems Start");
            _logger.Debug("Select DB files");
            Dictionary<long, BackupDbFile> cache = new Dictionary<long, BackupDbFile>();
            foreach (var file in context.Files)
            {
                cache.Add(file.Id, file);
                if (_isCancelled)
                {
                    break;
                }
            }
            _logger.Debug("update changed");

            foreach (BackupDbFile item in items)
            {
                BackupDbFile dbFile = null;
                if (cache.ContainsKey(item.Id))
                {
                    dbFile = cache[item.Id];
                }
                if (dbFile != null)
                {
                    dbFile.CreationTime = item.CreationTime;
                    dbFile.CreationTimeLocal = item.CreationTimeLocal;
                    dbFile.ModiticationTime = item.ModiticationTime;
                    dbFile.ModiticationTimeLocal = item.ModiticationTimeLocal;
                    dbFile.LastBackedupTime = item.LastBackedupTime;
                    dbFile.BackedupFileSize = item.BackedupFileSize;
                    dbFile.BackedupFileId = item.BackedupFileId;
                    dbFile.LocalFileState = item.LocalFileState;
                    dbFile.LocalFileSize = item.LocalFileSize;
                }
            }
            _logger.Debug("SaveChanges");
            context.SaveChanges();
            cache.Clear();
            _logger.Debug("UpdateTransferredItems End");
        }

        #endregion
    }
}
