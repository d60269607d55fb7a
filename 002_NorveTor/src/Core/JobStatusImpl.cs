/*
 * Holds the live progress of one job and announces every change through INotifyPropertyChanged so
 * that a bound view can follow it. Counters and sizes clamp negative values to 0, and several of
 * them are also copied into the job's Error record. UIState is not stored: each read recomputes it
 * from RunningState, the indexing, transferring, cancelling and file-changed flags, and the job's
 * own activation, error code, last run time and schedule. Because of that, the setters of those
 * inputs also raise UIState. OnStart and OnEnd raise the start and end events and report
 * analytics, Reset zeroes the progress figures, and RefreshState re-announces the properties.
 */
using System;
using NorveTor.Models;
using System.ComponentModel;
using NorveTor.Error;
using NorveTor.Native;
using BackItUp.NLogger;

namespace NorveTor.Core
{
    public class JobStatusImpl : IJobStatus, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by the constructor; UIState, the Error mirroring, the events and the restore
        /// point all read from it.
        /// </summary>
        private Job _job;
        private JobState _runningState;
        private int _totalCount;
        private int _finishedCount;
        private int _succeededCount;
        private double _totalSize;
        private double _succeededSize;
        private double _remainingSize;
        private String _burningPhase;
        private ODDBackupStep _oddBackupStep;
        private int _burningPhaseProgress = 0;
        private int _progress;
        private double _currentSpeed;
        private double _remainingTime;
        private String _currentItem;
        private long _indexedFiles;
        private bool _isIndexing;
        private bool _isCancelling = false;
        private bool _isTransferring = false;
        private bool _isFileChanged = false;

        /// <summary>
        /// While Running, the order is: cancelling wins, then indexing, then transferring,
        /// otherwise preparing. When not running, an inactive job is Deactived and an active one is
        /// mapped by its last error code. Example: not running, active, error Success, IsIndexing
        /// true and LastRunTime MinValue gives PreIndexing even when IsFileChanged is set. A null
        /// job reports JobEnd.
        /// </summary>
        private UIJobState RefreshUIJobState()
        {
            UIJobState res = UIJobState.JobEnd;
            if(_job == null)
            {
                return res;
            }

            if(RunningState == JobState.Running)
            {
                if(IsCancelling)
                {
                    res = UIJobState.Cancelling;
                }
                else if(IsIndexing)
                {
                    res = UIJobState.Running_Index;
                }
                else if(IsTransferring)
                {
                    res = UIJobState.Running_Tranfer;
                }
                else
                {
                    res = UIJobState.Running_Prepare;
                }
            }
            else
            {
                if (_job.IsActived)
                {
                    // Only UserAbort and Success get their own branches; every other error code
                    // falls to the Pending branch below.
                    if(_job.Error.ErrorCode == Error.ErrorCode.UserAbort)
                    {
                        res = UIJobState.UserAbort;
                    }
                    else if(_job.Error.ErrorCode == Error.ErrorCode.Success)
                    {
                        // Mostly like terminated upexpected if lastruntiem == DateTime.MinValue && IsIndexing
                        if (IsIndexing && _job.LastRunTime == DateTime.MinValue)
                        {
                            res = UIJobState.PreIndexing;
                        }
                        else if(IsFileChanged)
                        {
                            if(IsSchedulerJob())
                            {
                                res = UIJobState.UpToDataAndFileChanged;
                            }
                            else
                            {
                                res = UIJobState.JobEndAndFileChanged;
                            }
                        }
                        else 
                        {
                            if (IsSchedulerJob())
                            {
                                res = UIJobState.UpToData;
                            }
                            else
                            {
                                res = UIJobState.JobEnd;
                            }
                        }
                    }
                    else
                    {
                        // Pending by default, but a scheduled job that is still flagged as
                        // indexing shows PreIndexing instead.
                        res = UIJobState.Pending;
                        if(IsIndexing && IsSchedulerJob())
                        {
                            res = UIJobState.PreIndexing;
                        }
                    }
                }
                else
                {
                    res = UIJobState.Deactived;
                }
            }

            return res;
        }

        /// <summary>
        /// Only Backup and Sync jobs carry a schedule. Restore and any other type return false, as
        /// do jobs whose option is null or set to manual or continuous.
        /// </summary>
        private bool IsSchedulerJob()
        {
            bool res = false;
            JobScheduleOption jobScheduleOption = null;
            switch(_job.Type)
            {
                case JobType.Backup:
                    // The pattern match leaves the option null when the job object is not of the
                    // class its Type names.
                    if(_job as BackupJob is BackupJob backupJob)
                    {
                        jobScheduleOption = backupJob.JobScheduleOption;
                    }
                    break;
                case JobType.Sync:
                    if (_job as SyncJob is SyncJob syncJob)
                    {
                        jobScheduleOption = syncJob.JobScheduleOption;
                    }
                    break;
                default:
                    break;
            }

            if(jobScheduleOption != null &&
                jobScheduleOption.ScheduleType != JobScheduleType.Manualy &&                
                jobScheduleOption.ScheduleType != JobScheduleType.Continuously)
            {
                res = true;
            }

            return res;
        }

        public event JobStatusChangedEventHandler JobStartEventHandler;
        public event JobStatusChangedEventHandler JobEndEventHandler;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no listener is attached.
        /// </summary>
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public JobStatusImpl(Job job)
        {
            this._job = job;
        }

        /// <summary>
        /// Logs each change and raises UIState as well, because UIState branches first on this
        /// value.
        /// </summary>
        public JobState RunningState
        {
            get { return _runningState; }
            set
            {
                _runningState = value;
                LogHelper.DefaultLogger.DebugFormat("====>RunningState:{0}", _runningState);
                OnPropertyChanged("RunningState");
                OnPropertyChanged("UIState");
            }
        }

        /// <summary>
        /// Computed on every read with no stored copy, so listeners learn of changes only through
        /// the UIState notifications that the setters raise.
        /// </summary>
        public UIJobState UIState
        {
            get { return RefreshUIJobState(); }
        }

        /// <summary>
        /// Negative values become 0. For example, setting -3 stores 0 and, when the job and its
        /// Error exist, writes 0 into Error.TotalCount.
        /// </summary>
        public int TotalCount
        {
            get { return _totalCount; }
            set
            {
                this._totalCount = value;
                if (this._totalCount < 0)
                {
                    this._totalCount = 0;
                }
                LogHelper.DefaultLogger.DebugFormat("====>TotalCount:{0}", _totalCount);
                if (_job != null && _job.Error != null)
                {
                    _job.Error.TotalCount = _totalCount;
                }
                OnPropertyChanged("TotalCount");
            }
        }
        /// <summary>
        /// Same clamping and Error mirroring as TotalCount.
        /// </summary>
        public int FinishedCount
        {
            get { return _finishedCount; }
            set
            {
                this._finishedCount = value;
                if (this._finishedCount < 0)
                {
                    this._finishedCount = 0;
                }
                LogHelper.DefaultLogger.DebugFormat("====>FinishedCount:{0}", _finishedCount);
                if (_job != null && _job.Error != null)
                {
                    _job.Error.FinishedCount = _finishedCount;
                }
                OnPropertyChanged("FinishedCount");
            }
        }
        /// <summary>
        /// Same clamping and mirroring as TotalCount, without the debug log.
        /// </summary>
        public int SucceededCount
        {
            get { return _succeededCount; }
            set
            {
                this._succeededCount = value;
                if (this._succeededCount < 0)
                {
                    this._succeededCount = 0;
                }

                if (_job != null && _job.Error != null)
                {
                    _job.Error.SucceededCount = _succeededCount;
                }
                OnPropertyChanged("SucceededCount");
            }
        }
        /// <summary>
        /// Sizes are doubles. Negative values clamp to 0 and are mirrored into the job's Error
        /// record like the counts.
        /// </summary>
        public double TotalSize
        {
            get { return _totalSize; }
            set
            {
                this._totalSize = value;
                if (this._totalSize < 0)
                {
                    this._totalSize = 0;
                }
                LogHelper.DefaultLogger.DebugFormat("====>TotalSize:{0}", _totalSize);
                if (_job != null && _job.Error != null)
                {
                    _job.Error.TotalSize = _totalSize;
                }
                OnPropertyChanged("TotalSize");
            }
        }
        public double SucceededSize
        {
            get { return _succeededSize; }
            set
            {
                this._succeededSize = value;
                if (this._succeededSize < 0)
                {
                    this._succeededSize = 0;
                }
                if (_job != null && _job.Error != null)
                {
                    _job.Error.SucceededSize = _succeededSize;
                }
                OnPropertyChanged("SucceededSize");
            }
        }
        /// <summary>
        /// Clamped like the other sizes but, unlike TotalSize and SucceededSize, not copied into
        /// the job's Error record.
        /// </summary>
        public double RemainingSize
        {
            get { return _remainingSize; }
            set
            {
                this._remainingSize = value;
                if (this._remainingSize < 0)
                {
                    this._remainingSize = 0;
                }
                OnPropertyChanged("RemainingSize");
            }
        }
        public String BurningPhase
        {
            get { return _burningPhase; }
            set
            {
                this._burningPhase = value;
                OnPropertyChanged("BurningPhase");
            }
        }
        public ODDBackupStep ODDBackupStep
        {
            get
            { return _oddBackupStep; }
            set
            {
                this._oddBackupStep = value;
                OnPropertyChanged("ODDBackupStep");
                OnPropertyChanged("UIState");
            }
        }
        /// <summary>
        /// Stored as given, with no clamping, unlike Progress.
        /// </summary>
        public int BurningPhaseProgress
        {
            get { return _burningPhaseProgress; }
            set
            {
                this._burningPhaseProgress = value;
                OnPropertyChanged("BurningPhaseProgress");
            }
        }
        /// <summary>
        /// Negative values clamp to 0; there is no upper bound.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                this._progress = value;
                if (this._progress < 0)
                {
                    this._progress = 0;
                }
                OnPropertyChanged("Progress");
            }
        }
        /// <summary>
        /// Negative values clamp to 0; the unit is whatever the caller supplies.
        /// </summary>
        public double CurrentSpeed
        {
            get { return _currentSpeed; }
            set
            {
                this._currentSpeed = value;
                if (this._currentSpeed < 0)
                {
                    this._currentSpeed = 0;
                }
                OnPropertyChanged("CurrentSpeed");
            }
        }
        /// <summary>
        /// Negative values clamp to 0, so an estimate can never go below zero.
        /// </summary>
        public double RemainingTime
        {
            get { return _remainingTime; }
            set
            {
                this._remainingTime = value;
                if (this._remainingTime < 0)
                {
                    this._remainingTime = 0;
                }
                OnPropertyChanged("RemainingTime");
            }
        }
        public String CurrentItem
        {
            get { return _currentItem; }
            set
            {
                this._currentItem = value;
                OnPropertyChanged("CurrentItem");
            }
        }

        public long IndexedFiles
        {
            get
            {
                return _indexedFiles;
            }
            set
            {
                _indexedFiles = value;
                OnPropertyChanged("IndexedFiles");
                OnPropertyChanged("UIState");
            }
        }

        /// <summary>
        /// 如果Job正运行
        /// IndexingState       TransferState
        ///     true                 False:              indexing
        ///     False               True:               Tranfer
        ///     False               False               Preparing
        /// </summary>
        public bool IsIndexing 
        {
            get
            {
                return _isIndexing;
            }
            set
            {
                _isIndexing = value;
                OnPropertyChanged("IsIndexing");
                OnPropertyChanged("UIState");
            }
        }

        /// <summary>
        /// While running, this flag outranks IsIndexing and IsTransferring in UIState.
        /// </summary>
        public bool IsCancelling
        {
            get { return _isCancelling; }
            set
            {
                _isCancelling = value;
                OnPropertyChanged("IsCancelling");
                OnPropertyChanged("UIState");
            }
        }

        /// <summary>
        /// Only consulted when neither cancelling nor indexing applies. If all three flags are
        /// false while running, UIState is Running_Prepare.
        /// </summary>
        public bool IsTransferring
        {
            get
            {
                return _isTransferring;
            }
            set
            {
                _isTransferring = value;
                OnPropertyChanged("IsTransferring");
                OnPropertyChanged("UIState");
            }
        }

        /// <summary>
        /// Reads straight through to the job. The setter ignores its value and only raises the
        /// notification, so the state it reports always comes from the job.
        /// </summary>
        public bool IsActived
        {
            get
            {
                return _job.IsActived;
            }
            set
            {
                OnPropertyChanged("IsActived");
            }
        }

        /// <summary>
        /// UIState reads this flag only for an active job that has stopped with Success and is not
        /// in the pre-indexing case.
        /// </summary>
        public bool IsFileChanged
        {
            get
            {
                return _isFileChanged;
            }
            set
            {
                _isFileChanged = value;
                OnPropertyChanged("IsFileChanged");
                OnPropertyChanged("UIState");
            }
        }
       

        /// <summary>
        /// MinValue means no estimate has been recorded yet; Reset puts it back.
        /// </summary>
        DateTime lastEstimatedUpdateTime = DateTime.MinValue;
        public DateTime LastEstimatedUpdateTime
        {
            get
            {
                return lastEstimatedUpdateTime;
            }
            set
            {
                lastEstimatedUpdateTime = value;
                OnPropertyChanged("LastEstimatedUpdateTime");
            }
        }

        /// <summary>
        /// Empty means nothing has been shown yet; Reset restores it.
        /// </summary>
        String lastEstimatedTimeOnUI = String.Empty;
        public String LastEstimatedTimeOnUI
        {
            get
            {
                return lastEstimatedTimeOnUI;
            }
            set
            {
                lastEstimatedTimeOnUI = value;
                OnPropertyChanged("LastEstimatedTimeOnUI");
            }
        }

        /// <summary>
        /// Handlers run before analytics. The category is FileBackupJob for Backup, SyncJob for
        /// Sync and RestoreJob for any other type, all with the same started action.
        /// </summary>
        public void OnStart()
        {
            JobStatusChangedEventArgs arg = new JobStatusChangedEventArgs(_job);
            if (JobStartEventHandler != null)
            {
                JobStartEventHandler(this, arg);
            }
            
            // track backup jobs started
            Utilities.Common.AnalyticsHelper.TrackEvent(_job.Type == JobType.Backup ? "FileBackupJob" : _job.Type == JobType.Sync ? "SyncJob" : "RestoreJob", "backup%20jobs%20started");
        }

        /// <summary>
        /// Saves the job through UIJobManagerInstance before raising JobEndEventHandler, so
        /// handlers see the job already stored. Any exception, including one from a handler, is
        /// logged and ends the method, so analytics are skipped after a failed save or handler.
        /// </summary>
        public void OnEnd()
        {
            try
            {
                DataManager.UIJobManagerInstance.SaveJob(this._job);
                JobStatusChangedEventArgs arg = new JobStatusChangedEventArgs(_job);
                if (JobEndEventHandler != null)
                {
                    JobEndEventHandler(this, arg);
                }

                // track backup jobs success/failed/canceled

                if (_job != null && _job.Error != null)
                {
                    String category = String.Empty;
                    String action = String.Empty;
                    // Types other than Backup, Sync and Restore leave the category empty, and then
                    // no end event is tracked.
                    switch(_job.Type)
                    {
                        case JobType.Backup:
                            category = "FileBackupJob";
                            break;
                        case JobType.Sync:
                            category = "SyncJob";
                            break;
                        case JobType.Restore:
                            category = "RestoreJob";
                            break;
                    }

                    // Success maps to the success action, UserAbort to canceled, and every other
                    // code to aborted.
                    if (_job.Error.ErrorCode == ErrorCode.Success)
                    {
                        action = "backup%20jobs%20success";
                    }
                    else if(_job.Error.ErrorCode == ErrorCode.UserAbort)
                    {
                        action = "backup%20jobs%20canceled";
                    }
                    else
                    {
                        action = "backup%20jobs%20aborted";
                    }

                    if(!String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(action))
                    {
                        Utilities.Common.AnalyticsHelper.TrackEvent(category, action);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.DefaultLogger.Error("====>OnEnd", ex);
            }
        }

        /// <summary>
        /// Jobs flagged as deleted are skipped. Otherwise the job is passed to RestorePointManager
        /// as a BackupJob, and any error is logged rather than rethrown.
        /// </summary>
        public void OnCreateRestorePoint()
        {
            try
            {
                if (_job.IsDeleted)
                {
                    LogHelper.UILogger.DebugFormat("OnCreateRestorePoint, Job already has IsDeleted flag, cannot be CreateRestorePoint. Job={0}", _job);
                    return;
                }

                var backupJob = _job as BackupJob;
                DataManager.RestorePointManager.CreateRestorePoint(backupJob);                
            }
            catch(Exception ex)
            {
                LogHelper.DefaultLogger.Error("====>OnCreateRestorePoint Failed. ", ex);
            }
        }

        /// <summary>
        /// Clears progress figures only. RunningState, IndexedFiles and the IsIndexing,
        /// IsCancelling, IsTransferring and IsFileChanged flags keep their values. Each assignment
        /// goes through its setter, so listeners hear every change and the mirrored counts and
        /// sizes write zeros into the job's Error record. Always returns true.
        /// </summary>
        public bool Reset()
        {
            TotalCount = 0;
            FinishedCount = 0;
            TotalSize = 0;
            RemainingSize = 0;
            CurrentSpeed = 0;
            RemainingTime = 0;
            SucceededSize = 0;
            SucceededCount = 0;
            CurrentItem = String.Empty;
            ODDBackupStep = ODDBackupStep.None;
            BurningPhase = String.Empty;
            BurningPhaseProgress = 0;
            Progress = 0;
            LastEstimatedTimeOnUI = String.Empty;
            LastEstimatedUpdateTime = DateTime.MinValue;
            return true;
        }

        //For OneObject(Job) MultiProperty(Status), if user wants to notify ths page after reset

        /// <summary>
        /// Resend all the properties and force the ViewModel to update its UI content after Reset()
        /// </summary>
        public void RefreshState()
        {
            // Values are left as they are; only names are raised. SucceededCount, SucceededSize,
            // Progress, IsActived and the two LastEstimated properties are not part of this list.
            OnPropertyChanged("RunningState");
            OnPropertyChanged("TotalCount");
            OnPropertyChanged("FinishedCount");
            OnPropertyChanged("TotalSize");
            OnPropertyChanged("RemainingSize");
            OnPropertyChanged("CurrentSpeed");
            OnPropertyChanged("RemainingTime");
            OnPropertyChanged("CurrentItem");
            OnPropertyChanged("IsIndexing");
            OnPropertyChanged("IsCancelling");
            OnPropertyChanged("IsTransferring");
            OnPropertyChanged("IsFileChanged");

            OnPropertyChanged("ODDBackupStep");
            OnPropertyChanged("BurningPhase");
            OnPropertyChanged("BurningPhaseProgress");

            OnPropertyChanged("IndexedFiles");
            // Raised last, after all the inputs it is computed from.
            OnPropertyChanged("UIState");
        }
    }
}
