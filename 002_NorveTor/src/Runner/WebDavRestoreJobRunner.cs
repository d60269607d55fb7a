/*
 * Drives the transfer phase of a restore job from a WebDAV source into the job's target folder.
 * JobRunning_Transfer turns the selected files into transfer items, starts a TransferFromWebDav
 * with this runner as its callback, and polls an event until OnTransferEnd sets it. Totals arrive
 * through OnTransferStart, and item progress is converted from cumulative bytes to deltas for the
 * speed calculator. Finished items update the counts or the failed-file list. Name clashes in the
 * target folder are settled by the job's conflict option, which may ask the user through a dialog
 * event. Network and power handling mirror the backup runner's two-minute post-resume window.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.Common;
using Utilities.Extensions;

#pragma warning disable IDE0079 // 请删除不必要的忽略

namespace NorveTor.Runner
{
    class WebDavRestoreJobRunner : RestoreJobRunner
    {
        /// <summary>
        /// A Transfer Job is consisted of many smallest transfer items, this class remembers these smallest transfer items.
        /// </summary>
        private IList<TransferItem> _transferredItems;
        /// <summary>
        /// Set on suspend and cleared when the resume window expires; NetworkEventHandler ignores
        /// disconnects while it is set.
        /// </summary>
        private volatile bool isResuming = false;
        private System.Threading.Timer resumingTimer = null;
        private const int resumeTimerInterval = 1000;
        private int resumeTimerDuration = 0;
        /// <summary>
        /// A 120000 ms window; with 1000 ms ticks it closes on the 120th timer callback.
        /// </summary>
        private const int waitPowerResumeInterval = 120000;
        private SpeedCalculator speedCalc = new SpeedCalculator(307200);

        /// <summary>
        /// Created for each transfer in JobRunning_Transfer and set by OnTransferEnd to release the
        /// waiting runner thread.
        /// </summary>
        private System.Threading.ManualResetEvent transferEvent = null;

        //Calculate the progress of the currnent transfer item.
        private long previousTransferredSize = 0L;

        public WebDavRestoreJobRunner(Job job) : base(job) { }

        public override bool Init(NorveTor.Event.EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }
            _evtDispatcher.addEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.addEventHandler(NorveTor.Event.SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);

            return true;
        }

        public override void Uninit()
        {
            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
                _evtDispatcher.removeEventHandler(NorveTor.Event.SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);
                CleanResumeTimer();
            }

            base.Uninit();
        }

        /// <summary>
        /// The transfer is stopped before the base stop runs, the reverse of the backup runner's
        /// order.
        /// </summary>
        public override bool Stop(bool isStopForOtherJob)
        {
            InternalStop();
            bool ret = base.Stop(isStopForOtherJob);
            return ret;
        }

        /// <summary>
        /// The null-conditional call makes a stop before or after a transfer a no-op.
        /// </summary>
        protected void InternalStop()
        {
            _transferFrom?.Stop();
        }

        /// <summary>
        /// The timer is read into a local, and the state is reset only if a timer existed, under
        /// the lock the tick callback also takes.
        /// </summary>
        private void CleanResumeTimer()
        {
            System.Threading.Timer currTimer = resumingTimer;
            if (currTimer != null)
            {
                System.Threading.ManualResetEvent cleanResumeTimerHandle = new System.Threading.ManualResetEvent(false);
                currTimer.Dispose(cleanResumeTimerHandle);

                lock (this)
                {
                    resumingTimer = null;
                    isResuming = false;
                    resumeTimerDuration = 0;
                }
            }
        }

        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }
            // Refuses to start while offline or on low battery, leaving the reason in
            // _jobRunningErrorCode.
            if (!NetworkEvent.IsNetworkReady())
            {
                _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                return false;
            }

            if (IsNeedStopJobByBatteryStatus())
            {
                _jobRunningErrorCode = NorveTor.Error.ErrorCode.BatteryLow;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The compare step is skipped for WebDAV restores and reports success.
        /// </summary>
        protected override bool JobRunning_Compare()
        {
            return true;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("WebDavRestore JobRunning_Transfer Start");
            transferEvent = new System.Threading.ManualResetEvent(false);

            // Each selected file becomes one item with the same destination folder, its stored
            // related path as source, and its size and UTC times.
            var items = _restoreJob.SelectedFileList.Select(rf =>
            {
                return new TransferItem()
                {
                    PathFrom = rf.RelatedPath,
                    PathTo = _restoreJob.TargetPath,
                    Size = rf.FileSize,
                    ItemModifyTime = rf.ModifiedTimeUTC,
                    ItemCreationTime = rf.CreateTimeUTC,
                };
            }).ToList();

            _transferFrom = new TransferFromWebDav(items, this, _restoreJob);
            _transferredItems = new List<TransferItem>();

            // Totals start at zero and are filled by OnTransferStart(int, long) when the transfer
            // reports its count and size.
            _job.JobStatus.TotalCount = 0;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = 0;
            _job.JobStatus.RemainingTime = 0;
            _job.JobStatus.CurrentSpeed = speedCalc.AverageSpeed;

            // When Start fails, nothing is awaited and cleanup runs at once.
            if (_transferFrom.Start())
            {
                WaitTransferFinishOrStoppedByUser();
            }

            // Disposal happens under the lock that OnTransferEnd holds while setting the event.
            lock (this)
            {
                transferEvent.Dispose();
                transferEvent = null;
                _transferFrom.Dispose();
                _transferFrom = null;
            }
            _transferredItems.Clear();
            _logger.Debug("WebDavRestore JobRunning_Transfer End");

            // Returns true whatever the outcome; errors are carried in _jobRunningErrorCode.
            return true;
        }

        /// <summary>
        /// Wakes every second until OnTransferEnd sets the event; there is no overall timeout.
        /// </summary>
        private void WaitTransferFinishOrStoppedByUser()
        {
            do
            {
                /// pause/stop
            } while (!transferEvent.WaitOne(resumeTimerInterval));
        }

        private void NetworkEventHandler(object sender, EventArgs e)
        {
            NetworkEventArgs networkEvent = e as NetworkEventArgs;

            if (networkEvent != null)
            {
                // Stops only for a disconnect while the job is running and outside the
                // suspend/resume window.
                if (!networkEvent.Alive && _job.JobStatus.RunningState == JobState.Running)
                {
                    if (_transferFrom != null && !isResuming)
                    {
                        _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                        InternalStop();
                    }
                }
            }
        }

        private void SystemPowerChangedEventHandler(object sender, EventArgs e)
        {
            _logger.Debug(string.Format("SystemPowerChangedEventHandler"));

            SystemPowerChangedEventArgs powerEvent = e as SystemPowerChangedEventArgs;
            if (powerEvent == null)
            {
                return;
            }
            _logger.DebugFormat("SystemPowerChangedEventHandler, PowerMode= {0}, Time:{1}", powerEvent.PowerMode, powerEvent.occurTime);
            if (_transferFrom != null)
            {
                // Suspend opens the window and calls IgnoreError; RecognizeError undoes this when
                // the window closes.
                if (powerEvent.PowerMode == Microsoft.Win32.PowerModes.Suspend)
                {
                    lock (this)
                    {
                        isResuming = true;
                        (_transferFrom as TransferFromWebDav).IgnoreError();
                    }
                }
                else if (powerEvent.PowerMode == Microsoft.Win32.PowerModes.Resume)
                {
                    lock (this)
                    {
                        // Every resume re-arms the full 120 seconds; a single timer with due time
                        // 0 and a one-second period is created and then reused.
                        resumeTimerDuration = waitPowerResumeInterval;
                        if (resumingTimer == null)
                        {
                            resumingTimer = new System.Threading.Timer(new System.Threading.TimerCallback(ResumeTimerCallback), null, 0, resumeTimerInterval);
                        }
                    }
                }
            }
        }

        private void ResumeTimerCallback(Object context)
        {
            lock (this)
            {
                // Example: 120000 ms minus 1000 per tick reaches 0 on tick 120, ending the window;
                // ticks outside a suspend do nothing.
                if (isResuming && resumeTimerDuration > 0)
                {
                    resumeTimerDuration -= resumeTimerInterval;

                    if (resumeTimerDuration <= 0)
                    {
                        _logger.Debug("Resume period is end");
                        resumeTimerDuration = 0;
                        isResuming = false;
                        (_transferFrom as TransferFromWebDav)?.RecognizeError();
                    }
                }
            }
        }

        /// <summary>
        /// Speed measurement starts before progress is computed, in both overloads.
        /// </summary>
        public override void OnTransferStart()
        {
            lock (this)
            {
                speedCalc.StartCalculation();
                _job.JobStatus.Progress = GetProgress();
            }
        }

        public override void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            lock (this)
            {
                speedCalc.StartCalculation();
                _job.JobStatus.Progress = GetProgress();

                // Totals are set here because JobRunning_Transfer zeroes them; remaining size
                // starts at the full total and shrinks with each progress delta.
                _job.JobStatus.TotalCount = lTotalCount;
                _job.JobStatus.TotalSize = llTotalSize;
                _job.JobStatus.RemainingSize = llTotalSize;
            }
        }

        public override void OnTransferEnd(TransferResult result)
        {
            lock (this)
            {
                speedCalc.EndCalculation();
                _job.JobStatus.Progress = 100;

                // A null result leaves the error code unchanged; unlike the backup runner, a
                // cancelled job still takes the result's code.
                if (!result.IsNull())
                {
                    _jobRunningErrorCode = result.ErrCode;
                }

                //When networkEvent occurred, network need seconds to update state, so here's the compensation.
                if (_jobRunningErrorCode != ErrorCode.NoError && !NetworkEvent.IsNetworkReady())
                {
                    // For example, a failed transfer while the adapter is down is reported as
                    // NetworkDisconnected.
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                }

                // The event is set only after the error code is final, so the woken runner thread
                // sees the final code.
                transferEvent.Set();
            }
        }

        public override void OnItemTransferStart(TransferItem item)
        {
            lock (this)
            {
                // Shows the unescaped source path as the current item, and resets
                // previousTransferredSize so this item's cumulative progress is measured from
                // zero.
                _job.JobStatus.CurrentItem = System.Uri.UnescapeDataString(item.PathFrom);

                previousTransferredSize = 0;
            }
        }

        public override FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            lock (this)
            {
                // After cancellation, every conflict is answered with FCA_Cancel.
                if (_isCancelled)
                {
                    return FileConflictAction.FCA_Cancel;
                }

                FileConflictAction action = FileConflictAction.FCA_NotReplace;
                // The destination is the target folder plus the item name; if no file exists
                // there, the item is written without consulting the conflict option.
                string fullPath = Path.Combine(target.PathTo, target.Name);
                if (!File.Exists(fullPath))
                {
                    action = FileConflictAction.FCA_Replace;
                }
                else
                {
                    switch (_restoreJob.RestoreOption.ConflictOpt)
                    {
                        case ConflictOption.DonnotReplace:
                            {
                                action = FileConflictAction.FCA_NotReplace;
                                break;
                            }
                        case ConflictOption.ReplaceAlways:
                            {
                                action = FileConflictAction.FCA_Replace;
                                break;
                            }
                        case ConflictOption.ReplaceOld:
                            {
                                // Only a strictly newer source replaces the file; equal times keep
                                // the existing one.
                                if (source.ItemModifyTime > target.ItemModifyTime)
                                {
                                    action = FileConflictAction.FCA_Replace;
                                }
                                else
                                {
                                    action = FileConflictAction.FCA_NotReplace;
                                }
                                break;
                            }
                        case ConflictOption.AskMe:
                            {
                                // Cancel stops the whole job through Stop(false); ReplaceAll
                                // switches the job's option, so later conflicts are replaced
                                // without asking.
                                action = HandleConflict(source, target);
                                _logger.DebugFormat("User Selected {0}", action);
                                if (action == FileConflictAction.FCA_Cancel && _transferFrom != null)
                                {
                                    _logger.Debug("_transferFrom.Stop");
                                    Stop(false);
                                }
                                else if (action == FileConflictAction.FCA_ReplaceAll)
                                {
                                    _restoreJob.RestoreOption.ConflictOpt = ConflictOption.ReplaceAlways;
                                }

                                break;
                            }
                        case ConflictOption.Rename:
                            {
                                // The item is first renamed to a free name, so replacing writes a
                                // new file and the existing one keeps its name and content.
                                RenameFile(target);
                                action = FileConflictAction.FCA_Replace;
                                break;
                            }

                    }
                }

                return action;
            }
        }

        /// <summary>
        /// Tries name(2).ext, name(3).ext and so on in the target folder until one does not exist.
        /// Example: a.txt and a(2).txt exist, so the item becomes a(3).txt. It is only called when
        /// the original name exists, so the loop runs at least once and newName is set.
        /// </summary>
        private void RenameFile(TransferItem target)
        {
            string targetName = target.Name;
            string filePath = target.PathTo;
            string extends = Alphaleonis.Win32.Filesystem.Path.GetExtension(targetName);
            string name = Alphaleonis.Win32.Filesystem.Path.GetFileNameWithoutExtension(targetName);
            int index = 2;
            string file = Alphaleonis.Win32.Filesystem.Path.Combine(filePath, targetName);
            string newName = null;
            while (Alphaleonis.Win32.Filesystem.File.Exists(file))
            {
                newName = String.Format("{0}({1}){2}", name, index, extends);
                file = Alphaleonis.Win32.Filesystem.Path.Combine(filePath, newName);
                index++;
            }
            target.Name = newName;
        }

        /// <summary>
        /// Asks the user only when the files differ: a null target means replace, and the same size
        /// with modification times less than one second apart means keep the existing file.
        /// </summary>
        private FileConflictAction HandleConflict(TransferItem source, TransferItem target)
        {
            if (target.IsNull())
            {
                return FileConflictAction.FCA_Replace;
            }

            if (source.Size == target.Size)
            {
                if (Math.Abs((source.ItemModifyTime - target.ItemModifyTime).TotalSeconds) < 1)
                {
                    return FileConflictAction.FCA_NotReplace;
                }
            }

            // Both modification times are converted to FILETIME values for the dialog, alongside
            // both sizes.
            FileConflict conflict = new FileConflict
            {
                Folder = target.PathTo,
                Name = target.Name,
                NewFileModificationTime = Utilities.Common.Utility.DateTimeToFiletime(source.ItemModifyTime),
                NewFileSize = source.Size,
                OldFileModificationTime = Utilities.Common.Utility.DateTimeToFiletime(target.ItemModifyTime),
                OldFileSize = target.Size,
            };

            ConflictActionUtility action = new ConflictActionUtility();
            action.Conflict = conflict;
            // The returned action is whatever SelectedAction holds on the args once OnShowDialog
            // returns.
            ShowDialogEventArgs args = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, action);
            _evtDispatcher.OnShowDialog(this, args);
            return args.ActionUtility.SelectedAction;
        }

        /// <summary>
        /// !!! Notice: transferProgress could be zero.!!!
        /// </summary>
        /// <param name="item"></param>
        /// <param name="progress"></param>
        public override void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            lock (this)
            {
                // TransferredSize is cumulative for the current item, so only the growth since the
                // last report is counted. Example: reports of 100 and then 250 bytes add blocks of
                // 100 and 150, and remaining size falls by 250 in total; a zero report adds
                // nothing.
                long transferredSize = progress.TransferredSize - previousTransferredSize;

                speedCalc.TransferBlock(transferredSize);
                previousTransferredSize = progress.TransferredSize;

                _job.JobStatus.RemainingSize -= transferredSize;

                _job.JobStatus.RemainingTime = speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = speedCalc.AverageSpeed;
            }
        }
        public override void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            lock (this)
            {
                // Directories are neither counted nor recorded, so the counts below track files
                // only.
                if (item.IsDir)
                {
                    return;
                }

                // Reset so the next item's progress deltas start from zero even if
                // OnItemTransferStart is skipped.
                previousTransferredSize = 0;

                // FinishedCount and progress advance for every file, whatever its result.
                _job.JobStatus.FinishedCount++;
                _job.JobStatus.Progress = GetProgress();
                if (result.IsSucceeded)
                {
                    // Succeeded items are kept only until JobRunning_Transfer clears the list
                    // after the transfer.
                    _transferredItems.Add(item);
                    _job.JobStatus.SucceededCount++;
                    _job.JobStatus.SucceededSize += item.Size;
                }
                else
                {
                    //cancelled by user ctrl-c
                    if (result.TransferError == TransferError.Cancelled || result.WebDavError == BackItUp.OnlineService.WebDav.WebDavError.Cancelled)
                    {
                        // Cancelled files are left out of the failed list.
                        return;
                    }

                    FailedFile failedFile = new FailedFile();
                    failedFile.FilePath = System.Uri.UnescapeDataString(item.PathFrom);

                    // Failure detail depends on the cause: a cloud service exception gives the
                    // server error and a localized message, any other exception gives its message,
                    // HResult and OnlineLocalError, and no exception gives OnlineUnknownError.
                    if (!result.Exception.IsNull())
                    {
                        BackItUp.OnlineService.CloudServiceException cse = result.Exception as BackItUp.OnlineService.CloudServiceException;
                        if (cse != null)
                        {
                            failedFile.ServerError = cse.ServiceError;
                            failedFile.RawMessage = CloudErrorToLocalizedString.GetLocalizedError(cse);
                        }
                        else
                        {
                            failedFile.RawMessage = result.Exception.Message;
                            failedFile.HResult = result.HResult;
                            failedFile.ErrorCode = ErrorCode.OnlineLocalError;
                        }
                    }
                    else
                    {
                        failedFile.ErrorCode = ErrorCode.OnlineUnknownError;
                    }

                    _failedFileList.Add(failedFile);
                }
            }
        }
    }
}
