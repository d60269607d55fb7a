/*
 * Job runner base class. Run resets the per-run state and steps through the overridable hooks,
 * stopping at the first false result or cancellation. It then turns whatever happened into one
 * ErrorCode, stores it in the job's error record and returns the status to Pending. Stop only sets
 * flags that Run checks between steps, so cancellation is cooperative. The protected helpers give
 * subclasses schedule readiness, a progress percentage, battery checks and a request to connect to
 * a network share.
 */
using System;
using System.Collections.Generic;
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;

namespace NorveTor.Runner
{
    /// <summary>
    /// The base of every runner. Run goes JobRunning_Init, GetFiles, Compare, Transfer, then
    /// AfterSuccessfulRunning on success, and JobRunning_End always; the core is told the start
    /// and the end through IJobRunnerStatusCallback. Init and Uninit only (un)register and may be
    /// re-entered during a run.
    /// </summary>
    public abstract class JobRunner
    {
        protected static readonly DateTime _dt1900 = new DateTime(1900, 1, 1);
        /// <summary>Below this share of charge an unplugged machine stops its jobs.</summary>
        private const float BatteryLowThreshold = 0.2f;

        protected Job _job;
        protected ILog _logger;
        protected EventDispatcher _evtDispatcher;
        protected IJobRunnerStatusCallback _jobRunnerStatusCallback;
        /// <summary>
        /// The run's result. Stop or a step may set it first, and Run only replaces a value that is
        /// still ErrorOK.
        /// </summary>
        protected ErrorCode _jobRunningErrorCode = ErrorCode.ErrorOK;
        protected string _errorParameter1;
        protected string _errorParameter2;
        /// <summary>
        /// Set by Stop and checked in Run after each of the first three steps.
        /// </summary>
        protected bool _isCancelled;
        /// <summary>
        /// Files that failed in an otherwise successful run. A non-empty list makes the run
        /// ErrorPartiallyCompleted unless ResolveTransferFailedFiles returns a different code.
        /// </summary>
        protected List<FailedFile> _failedFileList = new List<FailedFile>();
        protected bool _isTargetConnected;
        /// <summary>
        /// Cleared at the end of every Run.
        /// </summary>
        protected bool _isTriggeredBySchedule;
        /// <summary>
        /// Times the current run; WithinInterval tells whether a moment fell inside it.
        /// </summary>
        protected TimeCost _timeCost = new TimeCost();
        protected ExtensionErrorNative.Extension_ErrorInfo _extensionErrorInfo;
        protected List<string> _transferedFileList = new List<string>();

        public JobRunner(Job job)
        {
            _job = job;
            _logger = LogHelper.DefaultLogger;
        }

        public Job Job
        {
            get { return _job; }
        }

        public bool IsRunning
        {
            // A job with no status object counts as not running.
            get { return _job.JobStatus != null && _job.JobStatus.RunningState == JobState.Running; }
        }

        /// <summary>
        /// The base always returns true.
        /// </summary>
        public virtual bool Init(EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            _evtDispatcher = evtDispatcher;
            _jobRunnerStatusCallback = jobRunnerStatusCallback;
            if (_jobRunnerStatusCallback != null)
            {
                _jobRunnerStatusCallback.OnJobInit(this);
            }
            return true;
        }

        public virtual void Uninit()
        {
            if (_jobRunnerStatusCallback != null)
            {
                _jobRunnerStatusCallback.OnJobUninit(this);
            }
            // The status is reset only when the job is idle, so a runner unregistered during its
            // run keeps the status it is still updating.
            if (!IsRunning && _job.JobStatus != null)
            {
                _job.JobStatus.Reset();
            }
        }

        /// <summary>
        /// The base never reports ready; subclasses override this.
        /// </summary>
        public virtual bool IsReadyToStart()
        {
            return false;
        }

        /// <summary>Asks a running job to stop; false when it is not running.</summary>
        public virtual bool Stop(bool isStopForOtherJob)
        {
            if (!IsRunning)
            {
                return false;
            }
            _isCancelled = true;
            _job.JobStatus.IsCancelling = true;
            // Run keeps this reason, because it only fills in a code that is still ErrorOK.
            _jobRunningErrorCode = isStopForOtherJob ? ErrorCode.TempAbortForOtherJob : ErrorCode.UserAbort;
            return true;
        }

        /// <summary>Runs the job once, on the calling thread.</summary>
        public void Run()
        {
            // Per-run fields are reset so one runner object can be run again.
            _isCancelled = false;
            _isTargetConnected = false;
            _jobRunningErrorCode = ErrorCode.ErrorOK;
            _errorParameter1 = null;
            _errorParameter2 = null;
            // A new list is created rather than the old one cleared. JobRunning_End handed the old
            // list to the job's error record, and clearing it would empty that record.
            _failedFileList = new List<FailedFile>();
            _extensionErrorInfo = new ExtensionErrorNative.Extension_ErrorInfo();
            _timeCost.Begin();

            IJobStatus status = _job.JobStatus;
            status.Reset();
            status.IsCancelling = false;
            status.RunningState = JobState.Running;
            if (_jobRunnerStatusCallback != null)
            {
                _jobRunnerStatusCallback.OnJobStart(this);
            }

            bool isSucceeded = false;
            try
            {
                // Short-circuit evaluation skips every later step once a step returns false or a
                // cancellation is seen. Transfer runs only after all three have passed.
                isSucceeded = JobRunning_Init() && !_isCancelled
                    && JobRunning_GetFiles() && !_isCancelled
                    && JobRunning_Compare() && !_isCancelled;
                if (isSucceeded)
                {
                    // Cleared in the finally block, so it does not stay set when Transfer throws.
                    status.IsTransferring = true;
                    isSucceeded = JobRunning_Transfer();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("JobRunner.Run " + _job, ex);
                isSucceeded = false;
                // A code already set by a step or by Stop is kept; only an unexplained exception
                // becomes ExceptionHappened.
                if (_jobRunningErrorCode == ErrorCode.ErrorOK)
                {
                    _jobRunningErrorCode = ErrorCode.ExceptionHappened;
                }
            }
            finally
            {
                status.IsTransferring = false;
            }

            // Every failure ends with a non-OK code. A cancellation with no recorded reason
            // becomes UserAbort, and any other false result becomes UnknownError. For example, if
            // Transfer returns false without setting a code, the run ends with UnknownError.
            if ((!isSucceeded || _isCancelled) && _jobRunningErrorCode == ErrorCode.ErrorOK)
            {
                _jobRunningErrorCode = _isCancelled ? ErrorCode.UserAbort : ErrorCode.UnknownError;
            }

            // One timestamp serves both the after-success hook and the error record's
            // LogErrorTime.
            DateTime now = DateTime.Now;
            try
            {
                if (_jobRunningErrorCode == ErrorCode.ErrorOK)
                {
                    JobRunning_AfterSuccessfulRunning(now);
                    // A failed file downgrades an OK run. If the subclass keeps ErrorOK, the run
                    // becomes ErrorPartiallyCompleted, with the job name as the first parameter
                    // unless a step already set one.
                    if (_failedFileList.Count > 0)
                    {
                        _jobRunningErrorCode = ResolveTransferFailedFiles(_failedFileList);
                        if (_jobRunningErrorCode == ErrorCode.ErrorOK)
                        {
                            _jobRunningErrorCode = ErrorCode.ErrorPartiallyCompleted;
                            _errorParameter1 = _errorParameter1 ?? _job.JobName;
                        }
                    }
                }
                // Runs on every outcome, so a clean run also overwrites an earlier error with
                // ErrorOK.
                JobRunning_End(now);
            }
            catch (Exception ex)
            {
                // An exception here is only logged; the finally block still restores Pending and
                // raises OnJobEnd.
                _logger.Error("JobRunner.Run end " + _job, ex);
            }
            finally
            {
                // Runs even when JobRunning_End throws, so each OnJobStart is matched by an
                // OnJobEnd.
                _timeCost.Finish();
                _isTriggeredBySchedule = false;
                status.RunningState = JobState.Pending;
                status.IsCancelling = false;
                if (_jobRunnerStatusCallback != null)
                {
                    _jobRunnerStatusCallback.OnJobEnd(this);
                }
            }
        }

        protected virtual bool JobRunning_Init()
        {
            return true;
        }

        protected virtual bool JobRunning_GetFiles()
        {
            return true;
        }

        protected virtual bool JobRunning_Compare()
        {
            return true;
        }

        /// <summary>
        /// The only required step; returning false fails the run.
        /// </summary>
        protected abstract bool JobRunning_Transfer();

        protected virtual void JobRunning_AfterSuccessfulRunning(DateTime dtLastRunTime)
        {
        }

        /// <summary>Writes the run's result into the job's error record, which the status mirrors.</summary>
        protected virtual void JobRunning_End(DateTime dtLastRunTime)
        {
            if (_job.Error == null)
            {
                _job.Error = new JobError();
            }
            _job.Error.ErrorCode = _jobRunningErrorCode;
            _job.Error.Parameter1 = _errorParameter1;
            _job.Error.Parameter2 = _errorParameter2;
            // The reference is stored directly, which is why Run creates a new list at the next
            // start.
            _job.Error.FailedFileList = _failedFileList;
            _job.Error.LogErrorTime = dtLastRunTime;
            _job.Error.ExtensionErrorInfo = _extensionErrorInfo;
        }

        protected virtual ErrorCode ResolveTransferFailedFiles(List<FailedFile> failedFileList)
        {
            // Keeping ErrorOK makes Run report the run as ErrorPartiallyCompleted.
            return ErrorCode.ErrorOK;
        }

        /// <summary>Continuous schedules are always on time; timed ones once NextRunTime is reached.</summary>
        protected bool IsTimeReady(JobScheduleOption scheduleOption)
        {
            switch (scheduleOption.ScheduleType)
            {
                case JobScheduleType.Continuously:
                    return true;
                case JobScheduleType.Daily:
                case JobScheduleType.Weekly:
                case JobScheduleType.Monthly:
                    // The next run is computed from the last one. DateTime.MinValue means no next
                    // time exists, and that counts as not ready.
                    DateTime nextRunTime = scheduleOption.GetNextRunTime(_job.LastRunTime);
                    return nextRunTime != DateTime.MinValue && DateTime.Now >= nextRunTime;
                default:
                    // Any other schedule type never becomes ready by time.
                    return false;
            }
        }

        protected int GetProgress()
        {
            IJobStatus status = _job.JobStatus;
            double progress = 0;
            // Sizes take precedence over counts. For example, TotalSize 200 with RemainingSize 50
            // gives 75. With no sizes, FinishedCount 3 of TotalCount 4 also gives 75. With neither
            // total known the result is 0.
            if (status.TotalSize > 0)
            {
                progress = (status.TotalSize - status.RemainingSize) * 100 / status.TotalSize;
            }
            else if (status.TotalCount > 0)
            {
                progress = status.FinishedCount * 100.0 / status.TotalCount;
            }
            // Clamped to 0..100.
            return (int)Math.Max(0, Math.Min(100, progress));
        }

        protected bool IsNeedStopJobByBatteryStatus()
        {
            return IsNeedStopJobByBatteryStatus(BatteryEvent.SharedInstance.LastEventArgs as BatteryEventArgs);
        }

        protected bool IsNeedStopJobByBatteryStatus(BatteryEventArgs args)
        {
            // A null argument (no battery event yet) means keep running. Remain is compared as a
            // fraction, so 0.15 on an unplugged battery stops the job and 0.25 does not.
            return args != null && args.HasBattery && !args.Plugged && args.Remain < BatteryLowThreshold;
        }

        protected bool CanAutoResumeByBatteryStatus()
        {
            return !IsNeedStopJobByBatteryStatus();
        }

        /// <summary>Asks the host to connect to a network share; the answer comes from the dialog.</summary>
        protected ShowDialogResult ConnectToLocalNetwork(string uncPath)
        {
            // With no dispatcher no dialog can be shown, so SDR_Unknown is returned without
            // asking.
            if (_evtDispatcher == null)
            {
                return ShowDialogResult.SDR_Unknown;
            }
            return _evtDispatcher.OnShowDialog(this, new ShowDialogEventArgs(ActionType.Backup_Common, ActionEvent.ConnectToRemote,
                new ConnectToRemoteActionUtility { RemoteUNC = uncPath }));
        }
    }

    /// <summary>The interval a run lasts; the end stays open while the run goes on.</summary>
    public class TimeCost
    {
        /// <summary>
        /// Before the first Begin, WithinInterval is false for every time except DateTime.MaxValue.
        /// </summary>
        private DateTime _begin = DateTime.MaxValue;
        private DateTime _end = DateTime.MaxValue;

        public void Begin()
        {
            _begin = DateTime.Now;
            _end = DateTime.MaxValue;
        }

        public void Finish()
        {
            _end = DateTime.Now;
        }

        /// <summary>
        /// For example, after Begin at 10:00 and Finish at 10:05, 10:03 is within and 10:06 is not.
        /// Before Finish, 10:06 would also count as within.
        /// </summary>
        public bool WithinInterval(DateTime time)
        {
            return time >= _begin && time <= _end;
        }
    }
}
