/*
 * Restores files from an online cloud account into a local target folder, building on the base
 * restore runner. JobRunning_Init checks the network, checks that the signed-in cloud user matches
 * the email stored with the job, and checks authorization. It then builds one TransferItem per
 * selected file and creates the online transfer with this runner as its callback.
 * JobRunning_Transfer starts that transfer and blocks until OnTransferEnd sets transferEvent or a
 * stop is flagged, then releases the transfer state. The transfer callbacks, the network, login
 * and power event handlers, and the resume timer share isStoppedByUser, the job status and the
 * error code under lock(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using NorveTor.Cloud;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Transfer;
using NorveTor.Native;
using Utilities.Common;
using Microsoft.Win32;

namespace NorveTor.Runner
{
    internal class OnlineRestoreJobRunner : RestoreJobRunner
    {
        private object collectionLock = new object(); // Just for collection variable
        /// <summary>
        /// Created unsignaled in JobRunning_Init and set by OnTransferEnd to wake the wait in
        /// JobRunning_Transfer; disposed and nulled once that wait ends.
        /// </summary>
        private ManualResetEvent transferEvent = null;
        /// <summary>
        /// The items handed to TransferFromOnline, one per selected RestoreFile; dropped after the
        /// transfer.
        /// </summary>
        private IList<TransferItem> allItems = null;
        /// <summary>
        /// Filled in OnItemTransferEnd with items that succeeded; cleared after the transfer.
        /// </summary>
        private IList<TransferItem> transferredItems = null;
        /// <summary>
        /// Filled in OnItemTransferEnd with items that failed, including cancelled ones; cleared
        /// after the transfer.
        /// </summary>
        private IList<TransferItem> transferFailedItems = null;
        /// <summary>
        /// Set by StopImpl and reset by JobRunning_Init, always under lock(this); while true, every
        /// transfer callback returns early so job status stops changing, and the wait loop exits.
        /// </summary>
        private bool isStoppedByUser = false;

        /// <summary>
        /// Seeded with 1024 * 300 = 307200 as the starting average speed, so the first
        /// remaining-time estimates use that figure until timer samples move it.
        /// </summary>
        private SpeedCalculator speedCalc = new SpeedCalculator(1024 * 300);

        public OnlineRestoreJobRunner(Job job)
            : base(job)
        {
        }

        /// <summary>
        /// Handlers for network, login and power events are attached only after base Init succeeds;
        /// Uninit removes the same three.
        /// </summary>
        public override bool Init(EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }

            _evtDispatcher.addEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.addEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            _evtDispatcher.addEventHandler(SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);

            return true;
        }

        public override void Uninit()
        {
            _evtDispatcher.removeEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.removeEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            _evtDispatcher.removeEventHandler(SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);

            base.Uninit();
        }

        /// <summary>
        /// StopImpl stops the transfer and sets the stop flag before base Stop runs, so the wait in
        /// JobRunning_Transfer ends within one resumeTimerInterval (1 s) even if OnTransferEnd
        /// never comes.
        /// </summary>
        public override bool Stop(bool isStopForOtherJob)
        {
            StopImpl();
            return base.Stop(isStopForOtherJob);
        }

        /// <summary>
        /// Checks run in order: base (target folder writable), network, signed-in account, then
        /// authorization; each failure sets _jobRunningErrorCode and returns false before any
        /// transfer object is created.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            // when network is disconnecting, other initialize task may be OK, but file transfer will be failed. so add a judgement here.
            if (!NetworkEvent.IsNetworkReady())
            {
                _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                return false;
            }

            _logger.Debug("OnlineAccountCheck");
            bool isNotTheSameUser = false;
            // isNotTheSameUser tells a signed-in but different user apart from no usable sign-in,
            // choosing CurrentUserNotCreatedUser or NotLogin.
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
            GetCloudInstance().CheckAndRefreshSubscriptionSyncMode();

            // A refresh is tried only when authorization is not available; NotLogin is reported
            // only if that refresh also fails.
            if (!GetCloudInstance().IsAuthorizationAvailable && !GetCloudInstance().RefreshSubscriptionSyncMode())
            {
                _jobRunningErrorCode = ErrorCode.NotLogin;
                return false;
            }

            List<Models.RestoreFile> srcitems = _restoreJob.SelectedFileList;

            // copy RestoreFile List to TransferItem List
            allItems = srcitems.Select(rf => 
            {
                TransferItem transferItem = new TransferItem()
                {
                    PathFrom = rf.RelatedPath,
                    PathTo = _restoreJob.TargetPath,
                    CloudId = rf.FilePath,
                    Size = rf.FileSize,
                    ItemModifyTime = rf.ModifiedTimeUTC,
                    ItemCreationTime = rf.CreateTimeUTC
                };

                return transferItem;
            }).ToList();

            // Passing this runner as the callback routes the transfer's start, conflict, progress
            // and end events into the On* overrides below.
            _transferFrom = new TransferFromOnline(GetCloudInstance(), allItems, this, 2);
            transferredItems = new List<TransferItem>();
            transferFailedItems = new List<TransferItem>();
            // Counters start at zero here; TotalCount, TotalSize and RemainingSize get real values
            // when the transfer reports them through OnTransferStart.
            _job.JobStatus.TotalCount = 0;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = 0;
            _job.JobStatus.RemainingTime = 0;
            _job.JobStatus.CurrentSpeed = this.speedCalc.AverageSpeed;
            transferEvent = new ManualResetEvent(false);

            // Clearing the flag from an earlier stopped run lets this run's callbacks update
            // status again.
            lock (this)
            {
                isStoppedByUser = false;
            } 

            return true;
        }


        /// <summary>
        /// Waits only when Start succeeds; either way it tears down the resume timer, event and
        /// transfer and returns true, with failures reported through _jobRunningErrorCode set by
        /// the callbacks. The timer is disposed before _transferFrom is released because its
        /// callback reads _transferFrom.
        /// </summary>
        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("OnlineRestoreJobRunning_Transfer Start");

            _job.JobStatus.CurrentSpeed = this.speedCalc.AverageSpeed;

            if (_transferFrom.Start())
            {
                WaitTransferFinishOrStoppedByUser();
            }

            CleanResumeTimer();
            transferEvent.Dispose();
            transferEvent = null;
            _transferFrom.Dispose();
            _transferFrom = null;

            allItems = null;
            transferredItems.Clear();
            transferFailedItems.Clear();

            _logger.Debug("OnlineRestoreJobRunning_Transfer End");
            return true;
        }

        /// <summary>
        /// Waits in 1000 ms slices so a stop that never reaches OnTransferEnd is still noticed;
        /// returns as soon as the event is set or isStoppedByUser is true.
        /// </summary>
        private void WaitTransferFinishOrStoppedByUser()
        {
            while (transferEvent.WaitOne(resumeTimerInterval) == false)
            {
                lock (this)
                {
                    if(isStoppedByUser)
                    {
                        break;
                    }
                }
            }
        }

        protected override bool JobRunning_Compare()
        {
            return true;
        }

        /// <summary>
        /// Returns true when the signed-in user's email equals the job's OnlineUserEmail ignoring
        /// case, so emails differing only in letter case match. It also returns true when the cloud
        /// user has no email and the job stored none. A different non-empty email returns false
        /// with isNotTheSameUser true; any other case returns false.
        /// </summary>
        private bool OnlineAccountCheck(ref bool isNotTheSameUser)
        {
            isNotTheSameUser = false;

            IMyCloud cloud = GetCloudInstance();
            if (cloud == null)
            {
                return false;
            }
            // While the cloud is busy signing in, polls every 300 ms until it is no longer busy or
            // any Notify event arrives, then detaches the temporary handler.
            if (cloud.IsBusy)
            {
                // OneDrive SDK need time to complete the sign in action. The thread will be blocked here until it completes.
                bool isSignInComplete = false;
                CloudNotifyEventHandler cli = new CloudNotifyEventHandler((object s, CloudNotifyEventArgs e) => 
                {
                    isSignInComplete = true;
                });
                cloud.Notify += cli;

                while (cloud.IsBusy && !isSignInComplete)
                {
                    Thread.Sleep(300);
                }
                cloud.Notify -= cli;                
            }

            if (cloud.IsSignedIn && null != cloud.User)
            {
                if (!String.IsNullOrEmpty(cloud.User.Email))
                {
                    if (String.Compare(cloud.User.Email, _restoreJob.RestoreOption.OnlineUserEmail, true) == 0)
                    {
                        return true;
                    }
                    else
                    {
                        isNotTheSameUser = true;
                    }
                }
                else
                {
                    // when cannot retrive the email of background user profile, we think it is the user profile.
                    if(String.IsNullOrEmpty(_restoreJob.RestoreOption.OnlineUserEmail))
                    {
                        return true;
                    }
                }

            }
            return false;
        }

        #region ITransferCallback Members

        /// <summary>
        /// This overload only starts speed sampling and refreshes progress; it does nothing once
        /// the job is stopped.
        /// </summary>
        public override void OnTransferStart()
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                speedCalc.StartCalculation();
                _job.JobStatus.Progress = GetProgress();

            }
        }

        /// <summary>
        /// RemainingSize starts equal to the total size and is decreased by each progress increment
        /// in OnItemTransferProgress.
        /// </summary>
        public override void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                speedCalc.StartCalculation();
                _job.JobStatus.Progress = GetProgress();
                _job.JobStatus.TotalCount = lTotalCount;
                _job.JobStatus.TotalSize = llTotalSize;
                _job.JobStatus.RemainingSize = llTotalSize;
            }
        }

        public override void OnItemTransferStart(TransferItem item)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                _job.JobStatus.CurrentItem = item.PathFrom;
                // Progress reports carry the bytes done so far for the current item, so the
                // baseline for computing increments restarts at 0 for each item.
                previousTransferredSize = 0;
            }
        }

        /// <summary>
        /// When stopped, returns FCA_Cancel. When no local file exists under the target name,
        /// returns FCA_Replace so the file is simply written. Otherwise ConflictOpt decides: for
        /// ReplaceOld, a cloud copy modified later than the local file is written, while an equal
        /// or earlier time keeps the local file.
        /// </summary>
        public override FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return FileConflictAction.FCA_Cancel;
                }

                FileConflictAction action = FileConflictAction.FCA_NotReplace;
                // Source item may NOT conflict with target item
                if (!File.Exists(FileAPI.CombimePath(target.PathTo, target.Name)))
                {
                    action = FileConflictAction.FCA_Replace;
                }
                else
                {
                    switch (_restoreJob.RestoreOption.ConflictOpt)
                    {
                        case ConflictOption.DonnotReplace:
                            action = FileConflictAction.FCA_NotReplace;
                            break;
                        case ConflictOption.ReplaceAlways:
                            action = FileConflictAction.FCA_Replace;
                            break;
                        case ConflictOption.ReplaceOld:
                            if (source.ItemModifyTime > target.ItemModifyTime)
                            {
                                action = FileConflictAction.FCA_Replace;
                            }
                            else
                            {
                                action = FileConflictAction.FCA_NotReplace;
                            }
                            break;
                        case ConflictOption.AskMe:
                            // HandleConflict may answer without showing the dialog when the files
                            // look identical.
                            action = HandleConflict(source, target);
                            _logger.DebugFormat("User Selected {0}", action);

                            // Terminate the file transfer 
                            if (action == FileConflictAction.FCA_Cancel)
                            {
                                if (_transferFrom != null)
                                {
                                    _logger.Debug("_transferFrom.Stop");
                                    // Cancel in the dialog stops the whole transfer, not just this
                                    // file, and ends the job as aborted.
                                    Stop(false);
                                }
                            }

                            // Remember the conflict option since user choose replace all
                            if (action == FileConflictAction.FCA_ReplaceAll)
                            {
                                // Later conflicts in this job then take the ReplaceAlways branch
                                // without asking again.
                                _restoreJob.RestoreOption.ConflictOpt = ConflictOption.ReplaceAlways;
                            }

                            break;
                        case ConflictOption.Rename:
                            // RenameFile changes target.Name to a free name such as name(2).ext,
                            // and the item is written under that name so the existing local file
                            // is kept.
                            RenameFile(target);
                            action = FileConflictAction.FCA_Replace;
                            break;
                    }
                }

                return action;
            }
        }

        /// <summary>
        /// Directories only update CurrentItem and are not counted. Each file increments
        /// FinishedCount and goes either to the succeeded counters or to transferFailedItems.
        /// Failures other than Cancelled also get a FailedFile entry: a cloud service exception
        /// supplies the server error and a localized message; any other exception supplies its
        /// message, the HResult and OnlineLocalError; no exception gives OnlineUnknownError.
        /// </summary>
        public override void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }
                _job.JobStatus.CurrentItem = item.PathFrom;
                if (item.IsDir)
                {
                    return;
                }
                previousTransferredSize = 0;
                lock (collectionLock)
                {
                    _job.JobStatus.FinishedCount++;
                    _job.JobStatus.Progress = GetProgress();
                    if (result.IsSucceeded)
                    {
                        transferredItems.Add(item);
                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += item.Size;
                    }
                    else
                    {
                        transferFailedItems.Add(item);
                        if (TransferError.Cancelled != result.TransferError)
                        {
                            FailedFile fileInfo = new FailedFile();
                            fileInfo.FilePath = item.PathFrom;
                            if (null != result.Exception)
                            {
                                // To contact with CloudWrapper
                                BackItUp.OnlineService.CloudServiceException e = result.Exception as BackItUp.OnlineService.CloudServiceException;
                                if (null != e)
                                {
                                    fileInfo.ServerError = e.ServiceError;
                                    fileInfo.RawMessage = CloudErrorToLocalizedString.GetLocalizedError(e);
                                }
                                else
                                {
                                    fileInfo.RawMessage = result.Exception.Message;
                                    fileInfo.HResult = result.HResult;
                                    fileInfo.ErrorCode = ErrorCode.OnlineLocalError;
                                }
                            }
                            else
                            {
                                fileInfo.ErrorCode = ErrorCode.OnlineUnknownError;
                            }

                            _failedFileList.Add(fileInfo);

                        }
                    }
                }
            }
        }

        public override void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                // Example: reports of 100 then 250 bytes done give an increment of 150, which is
                // fed to the speed calculator and subtracted from RemainingSize.
                long incrementSize = progress.TransferredSize - previousTransferredSize;
                speedCalc.TransferBlock(incrementSize);
                previousTransferredSize = progress.TransferredSize;

                // RemainingSize starts at the total size set in OnTransferStart and drops by each
                // increment, and the remaining time is derived from it.
                _job.JobStatus.RemainingSize -= incrementSize;
                // Remaining time is RemainingSize divided by the average speed, rounded up;
                // 1,000,000 left at 307,200 per second is 3.26, giving 4 seconds.
                _job.JobStatus.RemainingTime = speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = this.speedCalc.AverageSpeed;
            }

        }

        /// <summary>
        /// Stops speed sampling, forces progress to 100 and takes the transfer's error code, then
        /// sets transferEvent. When stopped, it returns before Set, and the wait loop ends through
        /// the flag instead.
        /// </summary>
        public override void OnTransferEnd(TransferResult result)
        {
            lock (this)
            {
                if (isStoppedByUser)
                {
                    return;
                }

                speedCalc.EndCalculation();

                _job.JobStatus.Progress = 100;

                if (result != null)
                {
                    _jobRunningErrorCode = result.ErrCode;
                }

                // If there is no error code set by transfer, then we need to check whether network is disconnected.
                // Situation: OneDrive Local transferred error because of network is dropping.
                if (_jobRunningErrorCode != ErrorCode.NoError && (! NetworkEvent.IsNetworkReady()))
                {
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                }


                transferEvent.Set();
            }
        }
        #endregion
        
        /// <summary>
        /// Ready only when the network is up, the signed-in cloud user matches the job's email, and
        /// the base runner's ready flag is set.
        /// </summary>
        public override bool IsReadyToStart()
        {
            return NetworkEvent.IsNetworkReady() && IsCloudReady() && base.IsReadyToStart();
        }

        // We did not call the cloud to initialize the service
        // So we just need to compare the EmailAddress. If they are same, then return true.
        protected bool IsCloudReady()
        {
            // Unlike OnlineAccountCheck, this does not wait for a busy cloud, and a signed-in user
            // without an email counts as not ready.
            bool isCloudReady = false;
            IMyCloud cloud = GetCloudInstance();

            if (null != cloud && cloud.IsSignedIn && null != cloud.User && !string.IsNullOrEmpty(cloud.User.Email))
            {
                if (String.Compare(cloud.User.Email, _restoreJob.RestoreOption.OnlineUserEmail, true) == 0)
                {
                    isCloudReady = true;
                }
            }
            return isCloudReady;
        }



        /// <summary>
        /// Stops the transfer first, then sets the stop flag under lock; called from Stop and from
        /// the network and login event threads.
        /// </summary>
        private void StopImpl()
        {
            if (null != _transferFrom)
            {
                _transferFrom.Stop();
            }
            lock (this)
            {
                isStoppedByUser = true;
            }
        }

        private void NetworkEventHandler(object sender, EventArgs e)
        {
            NetworkEventArgs arg = e as NetworkEventArgs;
            if (null != arg)
            {
                // A lost network stops only a running job with an active transfer, and not during
                // the grace period after a power resume, so a drop caused by sleep does not end
                // the job.
                if (arg.Alive == false && _job.JobStatus.RunningState == JobState.Running && null != _transferFrom && isResuming == false)
                {
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                    StopImpl();
                }
            }
        }

        /// <summary>
        /// After a resume, transfer errors stay ignored for 120000 ms (2 minutes), counted down in
        /// 1000 ms timer ticks.
        /// </summary>
        private const int waitPowerResumeInterval = 120 * 1000;// wait 2 minutes
        private volatile bool isResuming = false;
        private Timer resumingTimer = null;
        private const int resumeTimerInterval = 1000;
        private int resumeTimerDuration = 0;

        /// <summary>
        /// Bytes already reported for the current item; used to turn cumulative progress into
        /// increments.
        /// </summary>
        private long previousTransferredSize = 0;

        private void SystemPowerChangedEventHandler(object sender, EventArgs e)
        {
            _logger.Debug("SystemPowerChangedEventHandler");
            SystemPowerChangedEventArgs eventArgs = e as SystemPowerChangedEventArgs;
            if (null == eventArgs)
            {
                return;
            }
            _logger.DebugFormat("SystemPowerChangedEventHandler, PowerMode= {0}, Time:{1}", eventArgs.PowerMode, eventArgs.occurTime);

            if (null != _transferFrom)
            {
                // On suspend, isResuming is set and the transfer is told to ignore errors. On
                // resume, the countdown restarts at 120000 ms and a single 1000 ms timer is
                // started, or reused if one already runs.
                if (eventArgs.PowerMode == PowerModes.Suspend)
                {
                    lock (this)
                    {
                        isResuming = true;
                        (_transferFrom as TransferFromOnline).IgnoreError();
                    }
                }
                else if (eventArgs.PowerMode == PowerModes.Resume)
                {
                    lock (this)
                    {
                        resumeTimerDuration = waitPowerResumeInterval;
                        if (null == resumingTimer)
                        {
                            this.resumingTimer = new Timer(ResumeTimerCallback, null, 0, resumeTimerInterval);
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Each tick subtracts 1000 ms; after 120 ticks the count reaches 0, isResuming is cleared
        /// and the transfer recognizes errors again. Ticks do nothing while isResuming is false,
        /// for example after a resume with no prior suspend.
        /// </summary>
        private void ResumeTimerCallback(object context)
        {
            lock(this)
            {
                if (isResuming && resumeTimerDuration > 0)
                {
                    this.resumeTimerDuration -= resumeTimerInterval;
                    if(resumeTimerDuration <= 0)
                    {                     
                        _logger.Debug("Resume period is end");
                        resumeTimerDuration = 0;
                        isResuming = false;

                        TransferFromOnline online = _transferFrom as TransferFromOnline;
                        if (null != online)
                        {
                            online.RecognizeError();
                        }
                     
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the timer read into a local copy, then clears the resume state under lock so
        /// the next run starts with no grace period.
        /// </summary>
        private void CleanResumeTimer()
        {
            Timer tmpTimer = resumingTimer;
            if (null != tmpTimer)
            {
                ManualResetEvent waitHandle = new ManualResetEvent(false);
                tmpTimer.Dispose(waitHandle);

                lock (this)
                {
                    resumingTimer = null;
                    isResuming = false;
                    resumeTimerDuration = 0;
                }
            }

        }

        // This event Handler will be added to each Runner.
        private void LoginEventHandler(object sender, EventArgs e)
        {
            // Only a successful sign-out stops the job, and only while it is running with an
            // active transfer; the error becomes NotLogin.
            LoginEventArgs eventArgs = e as LoginEventArgs;
            if (null == eventArgs)
            {
                return;
            }

            // someone signed out. 
            if (null != eventArgs.CloudEvent && eventArgs.CloudEvent.OptType == CloudOperationType.SignOut &&  eventArgs.CloudEvent.EvtArgs.IsSucceeded)
            {

                // This runner should be stopped since it did not complete its task and signout.
                if (_job.JobStatus.RunningState == JobState.Running && null != _transferFrom)
                {
                    _jobRunningErrorCode = ErrorCode.NotLogin;
                    StopImpl();
                }
            }
        }



        /// <summary>
        /// Example: both files are 1024 bytes and their modify times are 0.4 s apart, so the local
        /// file is kept without asking. Otherwise a FileConflict is filled in and raised through
        /// OnShowDialog. The action returned is whatever the dialog handler stored in
        /// SelectedAction before OnShowDialog returned.
        /// </summary>
        private FileConflictAction HandleConflict(TransferItem source, TransferItem target)
        {
            if (source.Size == target.Size)
            {
                if (Math.Abs((source.ItemModifyTime - target.ItemModifyTime).TotalSeconds) < 1)
                {
                    return FileConflictAction.FCA_NotReplace;
                }
            }

            FileConflict conflict = new FileConflict();

            conflict.Folder = target.PathTo;
            conflict.Name = target.Name;
            // In the dialog, the new-file fields take the cloud copy's values (source) and the
            // old-file fields take the local file's (target).
            conflict.NewFileModificationTime = Utility.DateTimeToFiletime(source.ItemModifyTime);
            conflict.NewFileSize = source.Size;
            conflict.OldFileModificationTime = Utility.DateTimeToFiletime(target.ItemModifyTime);
            conflict.OldFileSize = target.Size;

            ConflictActionUtility actionUtilty = new ConflictActionUtility();
            actionUtilty.Conflict = conflict;

            ShowDialogEventArgs eArg = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, actionUtilty);

            _evtDispatcher.OnShowDialog(this, eArg);

            return eArg.ActionUtility.SelectedAction;
        }

        /// <summary>
        /// Tries name(2).ext, name(3).ext and so on until no file exists under that name. Example:
        /// with report.txt and report(2).txt present, the target becomes report(3).txt.
        /// GetExtension keeps the dot, so the extension is rebuilt unchanged.
        /// </summary>
        private void RenameFile(TransferItem target)
        {
            String fileName = target.Name;
            String targetFolder = target.PathTo;

            String fileExt = Path.GetExtension(fileName);
            String fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

            int i = 2;

            String targetFile = FileAPI.CombimePath(targetFolder, fileName);
            String newFileName = null;

            while (FileAPI.IsFileExisting(targetFile))
            {
                newFileName = String.Format("{0}({1}){2}", fileNameWithoutExt, i, fileExt);
                targetFile = FileAPI.CombimePath(targetFolder, newFileName);

                i++;
            }

            target.Name = newFileName;
        }
    }
}
