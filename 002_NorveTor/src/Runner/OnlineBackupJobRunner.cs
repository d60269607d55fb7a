/*
 * Runs a backup job against an online storage account, layered on BackupJobRunner and acting as
 * the ITransferCallback of the TransferToOnline engine it creates. Init subscribes to network,
 * login and power events; JobRunning_Init then checks the network, the signed-in account, the
 * authorization and the battery before JobRunning_Transfer starts the engine and blocks until
 * OnTransferEnd signals or a stop flag is set. Transfer callbacks arrive on other threads and
 * share job status, the stop flag, the database-error state and the buffer of finished items under
 * lock(this). Each successful item is written to the database at once. Power suspend and resume
 * open a timed window in which network errors are ignored.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using NorveTor.Models;
using NorveTor.Database;
using NorveTor.Error;
using NorveTor.Transfer;
using NorveTor.Event;
using NorveTor.Cloud;
using NorveTor.Native;


using BackItUp.OnlineService;
using System.Diagnostics;

namespace NorveTor.Runner
{
    class OnlineBackupJobRunner : BackupJobRunner, ITransferCallback
    {
        /// <summary>
        /// Shared speed estimator: JobRunning_Transfer reads it for the first remaining-time figure
        /// before any block is measured, and the progress callbacks feed it.
        /// </summary>
        private SpeedCalculator _speedCalc = new SpeedCalculator(307200); //300KB/s
        /// <summary>
        /// Created per transfer run; OnTransferEnd sets it and WaitTransferFinishOrStoppedByUser
        /// waits on it.
        /// </summary>
        private ManualResetEvent _transferEvent = null;

        /// <summary>
        /// Succeeded items not yet written to the database; flushed in OnItemTransferEnd and again
        /// in OnTransferEnd.
        /// </summary>
        private IList<TransferItem> _transferredItems = null;

        /// <summary>
        /// Signalled by the cloud Notify event while OnlineAccountCheck waits for a busy cloud
        /// instance.
        /// </summary>
        private ManualResetEvent _cloudEvent = null;

        /// <summary>
        /// First database failure seen during a transfer run; Corrupt additionally triggers a
        /// database rebuild.
        /// </summary>
        private enum DatabaseError
        {
            Ok = 0,
            General = 1,
            Corrupt = 2
        };

        /// <summary>
        /// Flush threshold for _transferredItems; with 1 every successful item is written to the
        /// database as soon as it finishes.
        /// </summary>
        private const int _uploadItemsCount = 1;

        /// <summary>
        /// Set by InternalStop on every stop path, including the network and sign-out handlers, not
        /// only by explicit user stops; cleared in JobRunning_Init.
        /// </summary>
        private bool isStoppedByUser = false;

        /// <summary>
        /// Passed to TransferToOnline as its number of concurrent transfer threads.
        /// </summary>
        private const int threadCount = 2;

        /// <summary>
        /// Length of the post-resume grace window in milliseconds: 2 × 60 × 1000 = 120000, i.e. 120
        /// timer ticks of resumeTimerInterval.
        /// </summary>
        private const int waitPowerResumeInterval = 2 * 60 * 1000;

        /// <summary>
        /// True from a suspend until the grace window after resume runs out; volatile because
        /// NetworkEventHandler reads it without taking the lock.
        /// </summary>
        private volatile bool isResuming = false;

        private Timer resumingTimer = null;

        private const int resumeTimerInterval = 1000;

        /// <summary>
        /// Milliseconds left in the grace window; counted down by ResumeTimerCallback.
        /// </summary>
        private int resumeTimerDuration;

        /// <summary>
        /// Reset to Ok at the start of each JobRunning_Transfer.
        /// </summary>
        private DatabaseError databaseError = DatabaseError.Ok;

        public OnlineBackupJobRunner(BackupJob job)
            : base(job)
		{
		}

        /// <summary>
        /// Returns false without subscribing to any event when the base initialization fails, so
        /// Uninit then finds no handlers of this runner to remove.
        /// </summary>
        public override bool Init(EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }

            if (_database != null)
            {
                // Full synchronous mode makes the per-item database writes durable on disk before
                // the commit returns.
                _database.PragmaSyncMode = PragmaSynchronousMode.Full;
            }
            
            _evtDispatcher.addEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.addEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            _evtDispatcher.addEventHandler(SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);
            return true;
        }

        /// <summary>
        /// Each failing check records its own ErrorCode in _jobRunningErrorCode and returns false,
        /// so the order decides which error is reported: network first, then account,
        /// authorization, and battery last.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            CloseOnlineRelatedDialog();

            if (!NetworkEvent.IsNetworkReady())
            {
                _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                return false;
            }

            // Null-conditional here, but the later calls to GetCloudInstance rely on
            // OnlineAccountCheck having returned false for a null instance.
            GetCloudInstance()?.CheckAndRefreshSubscriptionSyncMode();

            _logger.Debug("OnlineAccountCheck");
            bool isNotTheSameUser = false;
            // On failure, isNotTheSameUser distinguishes a different signed-in account from no
            // usable sign-in at all.
            if (!OnlineAccountCheck(ref isNotTheSameUser))
            {
                _logger.Error("==OnlineAccountCheck Failed!");
                if (isNotTheSameUser)
                {
                    _jobRunningErrorCode = ErrorCode.CurrentUserNotCreatedUser;
                }
                else
                {
                    _jobRunningErrorCode = ErrorCode.NotLogin;
                }
                return false;
            }

            // An unavailable authorization is only fatal if refreshing the subscription sync mode
            // also fails.
            if (!GetCloudInstance().IsAuthorizationAvailable && !GetCloudInstance().RefreshSubscriptionSyncMode())
            {
                _jobRunningErrorCode = ErrorCode.NotLogin;
                return false;
            }

            // Refreshes storage usage and copies user and space details onto the job before
            // transferring.
            UpdateSubscription();

            if (IsNeedStopJobByBatteryStatus())
            {
                _jobRunningErrorCode = ErrorCode.BatteryLow;
                return false;
            }

            // Clears a stop left over from a previous run; without it, every transfer callback
            // would return early.
            lock (this)
            {
                isStoppedByUser = false;
            }

            return true;
        }

        public override void Uninit()
        {
            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
                _evtDispatcher.removeEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
                _evtDispatcher.removeEventHandler(SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);
                // The resume timer is only cleaned when a dispatcher exists, i.e. after the
                // handlers could have been added.
                CleanResumeTimer();
            }

            base.Uninit();
        }

		public override bool Stop(bool isStopForOtherJob)
		{
            // InternalStop runs even when the base stop returns false, so the engine is stopped
            // and the wait loop released either way.
            bool isStop = base.Stop(isStopForOtherJob);
            InternalStop();
            return isStop;
		}

        /// <summary>
        /// Always returns true; failures are reported through _jobRunningErrorCode, which
        /// OnTransferEnd sets.
        /// </summary>
        protected override bool JobRunning_Transfer()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            _logger.Debug("JobRunning_Transfer Start");
            databaseError = DatabaseError.Ok;
            // The event and the item buffer must exist before Start, because callbacks may fire as
            // soon as the engine runs.
            _transferEvent = new ManualResetEvent(false);
            _transferTo = new TransferToOnline(GetCloud(), _transferFileStore, this, ((BackupJob)_job).TargetPath, threadCount);
            _transferredItems = new List<TransferItem>();
            _job.JobStatus.TotalCount = _transferFileStore.TotalChangedFileCount;
            _job.JobStatus.FinishedCount = 0;
            // RemainingSize starts at the total changed size and is reduced by every progress
            // callback.
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _transferFileStore.TotalChangedFileSize;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            if (_transferTo.Start())
            {
                // Skipped when Start fails; in that case no wait happens and the engine is
                // disposed at once.
                WaitTransferFinishOrStoppedByUser();
            }

            // Disposal happens under the lock so callbacks, which check _transferTo and
            // _transferEvent inside the same lock, never see a half-disposed engine.
            lock (this)
            {
                _transferTo.Dispose();
                _transferTo = null;

                _transferEvent.Dispose();
                _transferEvent = null;
            }
            _logger.Debug("JobRunning_Transfer End");

            stopwatch.Stop();
            _logger.Debug("@@@@@@@@@Backup cost " + stopwatch.Elapsed.ToString());

            // Refreshes the used space after the upload so the job shows the new figure.
            UpdateSubscription();

            return true;
        }

        /// <summary>
        /// Polls once per second instead of waiting forever, because OnTransferEnd returns before
        /// setting the event when a stop has been requested; the stop flag is the only exit in that
        /// case.
        /// </summary>
        private void WaitTransferFinishOrStoppedByUser()
        {
            while(!_transferEvent.WaitOne(resumeTimerInterval))
            {
                lock (this)
                {
                    if (isStoppedByUser)
                    {
                        break;
                    }
                }
            }
        }
  
        /// <summary>
        /// Returns true when the signed-in account matches the job's account by
        /// IsSimilarCloudAccount on email and target, or when both the cloud user email and the job
        /// email are empty; all other cases return false.
        /// </summary>
        private bool OnlineAccountCheck(ref bool isNotTheSameUser)
        {
            isNotTheSameUser = false;

            IMyCloud cloud = GetCloudInstance();
            if (cloud == null)
            {
                return false;
            }

            // Waits at most 15 seconds for the cloud to finish its current operation; the wait
            // ends early when Notify fires.
            if (GetCloudInstance().IsBusy)
            {
                _cloudEvent = new ManualResetEvent(false);
                cloud.Notify += MyCloudInstance_Notify;
                // Checked again after subscribing so a notification fired between the first check
                // and the subscription does not cost the full 15 seconds.
                if (cloud.IsBusy)
                {
                    _cloudEvent.WaitOne(15000);
                }
                cloud.Notify -= MyCloudInstance_Notify;
            }

            if (cloud.IsSignedIn && cloud.User != null)
            {
                if (!string.IsNullOrEmpty(cloud.User.Email))
                {
                    if (CloudHelper.IsSimilarCloudAccount(new CloudHelper.CloudAccountComparedEntity() { Email = cloud.User.Email, OnlineTarget = CloudHelper.ConvertProviderToOnlineTarget(cloud.CloudProvider) },
                                              new CloudHelper.CloudAccountComparedEntity() { Email = _bkJob.Option.OnlineUserEmail, OnlineTarget = _bkJob.ExtendJobTarget.OnlineTarget }))
                    {
                        return true;
                    }
                    else
                    {
                        // Only a signed-in account with a non-empty, different email counts as a
                        // different user; a missing sign-in leaves the flag false.
                        isNotTheSameUser = true;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(_bkJob.Option.OnlineUserEmail))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stops the transfer on a lost network only while the job is running, an engine exists,
        /// and no suspend/resume window is open, so a disconnect caused by sleep is not treated as
        /// a failure.
        /// </summary>
        private void NetworkEventHandler(object sender, EventArgs e)
        {
            NetworkEventArgs args = e as NetworkEventArgs;
            if (args != null)
            {
                if (!args.Alive && _job.JobStatus.RunningState == JobState.Running && _transferTo != null && !isResuming)
                {
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                    InternalStop();
                }
            }
        }

        /// <summary>
        /// Reacts only to a successful sign-out during a running transfer; the job then ends with
        /// NotLogin.
        /// </summary>
        private void LoginEventHandler(object sender, EventArgs e)
        {
            LoginEventArgs args = e as LoginEventArgs;
            if (args == null)
            {
                return;
            }

            if (args.CloudEvent != null
                && args.CloudEvent.OptType == Cloud.CloudOperationType.SignOut
                && args.CloudEvent.EvtArgs.IsSucceeded
                && _job.JobStatus.RunningState == JobState.Running
                && _transferTo != null)
            {
                _jobRunningErrorCode = ErrorCode.NotLogin;
                InternalStop();
            }
        }

        /// <summary>
        /// Suspend opens the ignore-errors window on the engine; Resume only arms the countdown, so
        /// the window closes 120 seconds after resume rather than at resume.
        /// </summary>
        private void SystemPowerChangedEventHandler(object sender, EventArgs e)
        {

            _logger.Debug("SystemPowerChangedEventHandler");
            SystemPowerChangedEventArgs args = e as SystemPowerChangedEventArgs;
            if (args == null)
            {
                return;
            }
            _logger.DebugFormat("SystemPowerChangedEventHandler, PowerMode= {0}, Time:{1}", args.PowerMode, args.occurTime);

            if (_transferTo != null)
            {
                if (args.PowerMode == Microsoft.Win32.PowerModes.Suspend)
                {
                    lock (this)
                    {
                        isResuming = true;
                        (_transferTo as TransferToOnline).IgnoreError();
                    }
                }
                else if (args.PowerMode == Microsoft.Win32.PowerModes.Resume)
                {
                    lock (this)
                    {
                        // A second resume restarts the countdown at the full 120000 ms instead of
                        // adding to it.
                        resumeTimerDuration = waitPowerResumeInterval;
                        if (resumingTimer == null)
                        {
                            // Starts ticking immediately, then every second; an existing timer is
                            // reused.
                            resumingTimer = new Timer(ResumeTimerCallback, null, 0, resumeTimerInterval);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts down only while isResuming is set. Example: after a resume, 120 ticks reduce
        /// 120000 to 0, then errors are recognized again by the engine.
        /// </summary>
        private void ResumeTimerCallback(object context)
        {
            lock (this)
            {
                if (isResuming)
                {
                    if (resumeTimerDuration > 0)
                    {
                        resumeTimerDuration -= resumeTimerInterval;
                        if (resumeTimerDuration <= 0)
                        {
                            _logger.Debug("Resume period is end");
                            // Clamped to 0 so later ticks skip the countdown while the timer keeps
                            // running.
                            resumeTimerDuration = 0;
                            isResuming = false;
                            TransferToOnline transferToOnline = _transferTo as TransferToOnline;
                            if (transferToOnline != null)
                            {
                                transferToOnline.RecognizeError();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the timer with a wait handle that receives the completion signal, without
        /// waiting on it, then resets all resume state.
        /// </summary>
        private void CleanResumeTimer()
        {
            if (resumingTimer != null)
            {
                ManualResetEvent signalCompleteEvet = new ManualResetEvent(false);
                resumingTimer.Dispose(signalCompleteEvet);
            }
            resumingTimer = null;
            isResuming = false;
            resumeTimerDuration = 0;
        }

        /// <summary>
        /// Stops the engine first, then sets the flag that ends the wait loop and makes later
        /// callbacks return early.
        /// </summary>
        protected override void InternalStop()
        {
            if (_transferTo != null)
            {
                _transferTo.Stop();
            }

            lock (this)
            {
                isStoppedByUser = true;
            }
        }

		/// <summary>
		/// Any cloud notification ends the wait in OnlineAccountCheck, whatever the notification
		/// carries.
		/// </summary>
		private void MyCloudInstance_Notify(object sender, CloudNotifyEventArgs e)
		{
            if (_cloudEvent != null)
            {
                _cloudEvent.Set();
            }
		}

        /// <summary>
        /// Decides from the last job error whether the condition has cleared; unlisted error codes
        /// never resume automatically.
        /// </summary>
        protected override bool CanAutoResume()
        {
            bool isResumed = false;
            switch (_job.Error.ErrorCode)
            {
                case ErrorCode.NotLogin:
                    {
                        IMyCloud cloud = GetCloudInstance();
                        if (cloud != null && cloud.IsSignedIn)
                        {
                            isResumed = true;
                        }
                    }
                    break;
                case ErrorCode.CurrentUserNotCreatedUser:
                    {
                        IMyCloud cloud = GetCloudInstance();
                        // Unlike OnlineAccountCheck, this requires a case-insensitive exact email
                        // match rather than IsSimilarCloudAccount.
                        if (cloud != null && cloud.IsSignedIn
                            && cloud.User != null
                            && !string.IsNullOrEmpty(cloud.User.Email)
                            && (string.Compare(cloud.User.Email, _bkJob.Option.OnlineUserEmail, true) == 0))
                        {
                            isResumed = true;
                        }
                    }
                    break;
                // A pause for another job is always resumable.
                case ErrorCode.TempAbortForOtherJob:
                    isResumed = true;
                    break;
                case ErrorCode.NetworkDisconnected:
                    isResumed = NetworkEvent.IsNetworkReady();
                    break;
                case ErrorCode.BatteryLow:
                    isResumed = CanAutoResumeByBatteryStatus();
                    break;
                case ErrorCode.SubscriptionOutOfDate:
                    // Resumable once the pro feature for this job is no longer out of date.
                    if (!ProFeatureHelper.IsProFeatureOutOfDate(_bkJob))
                    {
                        isResumed = true;
                    }
                    break;
                default:
                    break;
            }
            return isResumed;
        }

        /// <summary>
        /// Same exact, case-insensitive email test as the CurrentUserNotCreatedUser resume case,
        /// with no check of the cloud target.
        /// </summary>
        protected bool IsCloudReady()
        {
            bool isCloudReady = false;
            IMyCloud cloud = GetCloudInstance();
            if (cloud.IsSignedIn
                && cloud.User != null
                && !string.IsNullOrEmpty(cloud.User.Email)
                && (string.Compare(cloud.User.Email, _bkJob.Option.OnlineUserEmail, true) == 0))
            {
                isCloudReady = true;
            }
            return isCloudReady;
        }

        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            base.JobRunning_End(dtLastRunTime);
            // Drops the buffer so a later run starts from JobRunning_Transfer's new list.
            _transferredItems = null;
        }

        private void CloseOnlineRelatedDialog() //Close "Insufficient Space" dialog
		{
            CloseDialogActionUtility action = new CloseDialogActionUtility();
            action.ErrCode = ErrorCode.OnlineInsufficientSpace;
            // Asks the UI, through the event dispatcher, to close any dialog for the
            // insufficient-space error before a new run starts.
            ShowDialogEventArgs showDialogEvent = new ShowDialogEventArgs(ActionType.Backup_Common, ActionEvent.CloseDialog, action);
            _evtDispatcher.OnShowDialog(this, showDialogEvent);
            
		}

		private BackItUp.OnlineService.CloudStorageProvider GetCloudStorageProvider()
		{
            BackItUp.OnlineService.CloudStorageProvider cp = BackItUp.OnlineService.CloudStorageProvider.None;
            // Maps the job's online target onto the service's provider enum; any other target,
            // including none, throws NotSupportedException.
            switch (((BackupJob)_job).ExtendJobTarget.OnlineTarget)
            {
                case OnlineTarget.EllemexCloud:
                    cp = BackItUp.OnlineService.CloudStorageProvider.Ellemex;
                    break;
                case OnlineTarget.GoogleDrive:
                    cp = BackItUp.OnlineService.CloudStorageProvider.Google;
                    break;
                case OnlineTarget.AmazonCloud:
                    cp = BackItUp.OnlineService.CloudStorageProvider.Amazon;
                    break;
                case OnlineTarget.OneDrive:
                    cp = BackItUp.OnlineService.CloudStorageProvider.Microsoft;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return cp;
        }

        /// <summary>
        /// Looks the cloud up by the job's target and stored email; returns null when the job is
        /// not a BackupJob or no match exists. This instance is handed to TransferToOnline.
        /// </summary>
        private IMyCloud GetCloud()
        {
            IMyCloud cloud = null;

            BackupJob job = _job as BackupJob;
            if (job != null)
            {
                cloud = CloudManager.Instance.FindCloudByEmail(job.ExtendJobTarget.OnlineTarget, job.Option.OnlineUserEmail);
            }
            return cloud;
        }

        private void UpdateJobUser()
        {
            BackupJob job = _job as BackupJob;
            // Creates the CloudUser on first use so the copies below always have a target.
            if (job.CloudUser == null)
            {
                job.CloudUser = new CloudUser();
            }

            IMyCloud cloud = GetCloudInstance();
            if (cloud == null)
            {
                return;
            }
            
            if (cloud.User != null)
            {
                job.CloudUser.Email = cloud.User.Email;
                job.CloudUser.FirstName = cloud.User.Firstname;
                job.CloudUser.LastName = cloud.User.Lastname;
            }

            if (cloud.Subscription != null)
            {
                // Missing space figures are stored as 0.
                job.CloudUser.UsedSpace = cloud.Subscription.UsedSpace.HasValue ? cloud.Subscription.UsedSpace.Value : 0;
                job.CloudUser.CapacitySpace = cloud.Subscription.TotalSpace.HasValue ? cloud.Subscription.TotalSpace.Value : 0;
            }
        }

#region ITransferCallback members
        /// <summary>
        /// Starts speed measurement; the initial RemainingTime from JobRunning_Transfer used the
        /// estimator before this point.
        /// </summary>
        public void OnTransferStart()
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                _job.JobStatus.Progress = GetProgress();
                _speedCalc.StartCalculation();
            }
        }

        /// <summary>
        /// Ignores the totals the engine passes; totals were already taken from the file store.
        /// </summary>
        public void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                _job.JobStatus.Progress = GetProgress();
            }
        }

        public void OnItemTransferStart(TransferItem item)
        {
        }

        /// <summary>
        /// Existing files on the target are never replaced.
        /// </summary>
        public FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            return FileConflictAction.FCA_NotReplace;
        }

        /// <summary>
        /// Under the lock, counts the item, writes succeeded items to the database, and records
        /// failed ones unless the failure was a cancellation. Once a database error has occurred,
        /// this and all later items return without being counted.
        /// </summary>
        public void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                if (databaseError != DatabaseError.Ok)//If database error ocurrs, fail all remain file.
                {
                    return;
                }

                try
                {
                    if (item != null)
                    {
                        _logger.InfoFormat("OnItemTransferEnd, From:{0}, To:{1}, Size:{2}", item.PathFrom, item.PathTo, item.Size);
                    }
                    _logger.DebugFormat("OnItemTransferEnd, IsSucceeded:{0}, TransferError:{1}, HResult:{2}", result.IsSucceeded, result.TransferError, result.HResult);
                    _job.JobStatus.FinishedCount++;
                    _job.JobStatus.Progress = GetProgress();
                    if (result.IsSucceeded)
                    {
                        // The backup time is stamped before the database write so the stored
                        // record carries it.
                        item.LastBackupTime = DateTime.Now;
                        _transferredItems.Add(item);

                        if (_transferredItems.Count >= _uploadItemsCount)
                        {
                            try
                            {
                                // The buffer is cleared only when the write succeeds; on failure
                                // the items stay for the flush in OnTransferEnd, which is skipped
                                // because databaseError is then set.
                                UpdateTransferredItems(_transferredItems);
                                _transferredItems.Clear();
                            }
                            catch (System.Data.SQLite.SQLiteException dbEx)
                            {
                                HandleDatabaseError(dbEx);
                            }

                            // Rebuilds the database only if the error just handled, or an earlier
                            // one, marked it Corrupt.
                            HandleDatabase();
                        }

                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += item.Size;
                    }
                    else if (result.TransferError != TransferError.Cancelled)
                    {
                        FailedFile file = new FailedFile();
                        file.FilePath = item.PathFrom;

                        if (result.Exception != null)
                        {
                            _logger.DebugFormat("Item Failed, Exception:{0}", result.Exception);
                            CloudServiceException cex = result.Exception as CloudServiceException;
                            if (cex != null)
                            {
                                // Service errors keep the server error and a localized message;
                                // NotAuthorized is additionally mapped to NotLogin.
                                file.ServerError = cex.ServiceError;
                                file.RawMessage = CloudErrorToLocalizedString.GetLocalizedError(cex);
                                if (file.ServerError == BackItUp.Network.Common.ServerErrors.NotAuthorized)
                                {
                                    file.ErrorCode = ErrorCode.NotLogin;
                                }
                            }
                            else
                            {
                                // Non-service exceptions are treated as local failures and keep
                                // their HResult.
                                file.RawMessage = result.Exception.Message;
                                file.HResult = result.HResult;
                                file.ErrorCode = ErrorCode.OnlineLocalError;
                            }
                        }
                        else
                        {
                            // A failure without an exception gets the generic unknown-error code.
                            file.ErrorCode = ErrorCode.OnlineUnknownError;
                        }

                        _failedFileList.Add(file);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("OnItemTransferEnd", e);
                }
            }
        }

        public void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                // LatestSize is the increment since the last report. Example: with 1000 bytes
                // remaining and a 300-byte block, RemainingSize becomes 700 and the remaining time
                // is recomputed from that.
                _speedCalc.TransferBlock(progress.LatestSize);
                _job.JobStatus.RemainingSize -= progress.LatestSize;
                _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            }
        }

        /// <summary>
        /// Sets the final error code, flushes any buffered items, and releases JobRunning_Transfer.
        /// A pending database error takes precedence over the engine's result.
        /// </summary>
        public void OnTransferEnd(TransferResult result)
        {
            try
            {
                lock (this)
                {
                    if (databaseError != DatabaseError.Ok)
                    {
                        _jobRunningErrorCode = ConvertFromDatabaseError();
                    }
                    else
                    {
                        if (_transferredItems != null && _transferredItems.Count > 0)
                        {
                            try
                            {
                                UpdateTransferredItems(_transferredItems);
                            }
                            catch (System.Data.SQLite.SQLiteException dbEx)
                            {
                                // shouldStop is false because the transfer is already ending, so
                                // no second stop is queued.
                                HandleDatabaseError(dbEx, false);
                            }

                            _transferredItems.Clear();

                            HandleDatabase();
                        }

                        // Returns before setting _transferEvent; the wait loop then exits through
                        // the isStoppedByUser flag.
                        if (isStoppedByUser)
                        {
                            return;
                        }
                        
                        if (result != null)
                        {
                            _jobRunningErrorCode = result.ErrCode;
                        }
                    }

                    // Any failure while the network is down is reported as NetworkDisconnected,
                    // which CanAutoResume can later clear.
                    if (_jobRunningErrorCode != ErrorCode.ErrorOK)
                    {
                        if (!NetworkEvent.IsNetworkReady())
                        {
                            _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                        }
                    }

                    if (_speedCalc != null)
                    {
                        _speedCalc.EndCalculation();
                    }
                    _job.JobStatus.Progress = 100;
                    if (_transferEvent != null)
                    {
                        _transferEvent.Set();
                    }
                    _logger.Error("OnTransferEnd");
                }
            }
            catch (Exception e)
            {
                _logger.Error("OnTransferEnd", e);
            }
        }
        #endregion

        /// <summary>
        /// Records only the first error of a run; later exceptions leave the classification
        /// unchanged. The stop is queued on the thread pool so it runs outside the current callback
        /// and the lock it holds.
        /// </summary>
        private void HandleDatabaseError(System.Data.SQLite.SQLiteException dbExpcetion, bool shouldStop = true)
        {
            if (databaseError == DatabaseError.Ok)
            {
                if (dbExpcetion.ResultCode == System.Data.SQLite.SQLiteErrorCode.Corrupt)
                {
                    databaseError = DatabaseError.Corrupt;
                }
                else
                {
                    databaseError = DatabaseError.General;
                }

                if (shouldStop)
                {
                    ThreadPool.QueueUserWorkItem(obj =>
                    {
                        if (_transferTo != null)
                        {
                            _transferTo.Stop();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The rebuild runs on each flush while the state stays Corrupt, since databaseError is not
        /// reset until the next transfer run.
        /// </summary>
        private void HandleDatabase()
        {
            if (databaseError == DatabaseError.Corrupt)
            {
                _database.RebuildDatabase();
            }
        }

        /// <summary>
        /// Ok maps to ErrorOK; General and Corrupt get their own codes.
        /// </summary>
        private ErrorCode ConvertFromDatabaseError()
        {
            if (databaseError == DatabaseError.General)
            {
                return ErrorCode.DatabaseError;
            }
            else if (databaseError == DatabaseError.Corrupt)
            {
                return ErrorCode.DatabaseCorrupt;
            }
            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Without a cloud instance nothing is refreshed, and the job's user details are left
        /// unchanged.
        /// </summary>
        private void UpdateSubscription()
        {
            IMyCloud cloud = GetCloudInstance();
            if (cloud == null)
            {
                return;
            }
            // Usage is refreshed first so UpdateJobUser copies current space figures.
            cloud.RefreshCloudStorageUsage();

            UpdateJobUser();
            
        }

    } //end of class
}
