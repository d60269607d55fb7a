/*
 * Restores files from a copy-style backup folder and keeps the job status and list of failed files
 * up to date while the copy runs. JobRunning_Init first checks that the restore destinations and
 * the backup location can be reached. JobRunning_Transfer then starts a TransferFromCopyBackup and
 * blocks on a ManualResetEvent. That transfer calls back into the listener methods below, and
 * OnTransferEnd sets the event to release the wait. OnItemTransferHandleConflict decides, under a
 * lock, what happens when a restored file already exists, and may ask the user through a dialog
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NorveTor.Transfer;
using NorveTor.Error;
using NorveTor.Models;
using NorveTor.Native;
using Alphaleonis.Win32.Filesystem;
using NorveTor.Event;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;


namespace NorveTor.Runner
{
    class CopyRestoreJobRunner : RestoreJobRunner
    {
        /// <summary>
        /// Signalled only by OnTransferEnd; JobRunning_Transfer waits on it, so the transfer must
        /// end through that callback or the runner thread stays blocked.
        /// </summary>
        ManualResetEvent _transferEvent;

        private const Int32 hResultSystemIOException = unchecked((int)0x80070020);
        private const Int32 hResultDirectoryNotFoundException = unchecked((int)0x80070003);
        private const Int32 hResultFileNotFoundException = unchecked((int)0x80070002);
        private const Int32 hResultPathTooLongException = unchecked((int)0x800700CE);
        private const Int32 hResultUnauthorizedAccessException = unchecked((int)0x80070005);
        private const Int32 hResultInvalidParameter = unchecked((int)0x80070057);
        private const Int32 hResultNoEnoughSpace = unchecked((int)0x80070070);
        private SpeedCalculator _speedCalc = new SpeedCalculator(10485760);

        public CopyRestoreJobRunner(Job job)
            : base(job)
        {
 
        }

        protected override bool JobRunning_Init()
        {
            // The base checks run first; if they fail, no target checks are made and the base
            // keeps whatever error state it set.
            if (base.JobRunning_Init() == false)
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            // Only Advance Backup support to specify restore path
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                // Check if drives of all target are accessible
                IList<String> driverOfTargets = GetAllRootDriver();
                string brokenTarget = string.Empty;

                // On failure, brokenTarget names the unreachable drive and is passed, with the job
                // name, as parameters for the error message.
                if (!IsAllTargetAccessible(driverOfTargets, out brokenTarget))
                {
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;

                    _errorParameter1 = brokenTarget;
                    _errorParameter2 = _job.JobName;
                    return false;
                }
            }

            //target path also need to be checked in the advance backup, since offline definition may be global
            if (!string.IsNullOrEmpty(_restoreJob.BackupTarget))
            {
                // The backup location is checked as a one-item list so the same accessibility
                // helper can be reused. Unlike the check above, no error parameters are set here.
                IList<String> driverOfTargets = new List<String>();
                driverOfTargets.Add(_restoreJob.BackupTarget);
                string brokenTarget = string.Empty;

                if (!IsAllTargetAccessible(driverOfTargets, out brokenTarget))
                {
                    // A network storage target gets its own error code, so an unreachable NAS is
                    // reported differently from a missing local folder.
                    if (_restoreJob.JobTarget == JobTarget.LocalNetworkStorage)
                    {
                        _jobRunningErrorCode = ErrorCode.RestoreNasCannotReach;
                    }
                    else
                    {
                        _jobRunningErrorCode = ErrorCode.TargetNotExist;
                    }
                    return false;
                }
            }

            return true;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("JobRunning_Transfer Start");

            // The backup data sits in a subfolder named after the backup job ID, e.g. "D:\Backups"
            // plus "job42" gives "D:\Backups\job42".
            string _realBackupPath = Path.Combine(_restoreJob.BackupTarget, _restoreJob.BackupJobID);
            
            // Prepare copy list
            IList<String> copyList = new List<String>();
            // Only the path of each selected file is passed on; the transfer resolves the paths
            // against the backup folder and the restore target.
            for (int i = 0; (i < _restoreJob.SelectedFileList.Count); ++i)
                 copyList.Add(_restoreJob.SelectedFileList[i].FilePath);
                    
            // Created non-signalled before Start so that a fast transfer that ends at once still
            // finds the event and sets it.
            _transferEvent = new ManualResetEvent(false);

            _transferFrom = new TransferFromCopyBackup(copyList, _restoreJob.TargetPath, _realBackupPath, this);

            //Init total all nubmers to 0 to avoid totall count showing big number long time
            _job.JobStatus.TotalCount = 0;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = 0;
            _job.JobStatus.RemainingTime = 0;

            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

            // If Start fails, no callbacks will come, so the transfer is disposed and cleared
            // here, and the job fails with a generic error instead of waiting forever.
            if (!_transferFrom.Start())
            {
                _transferEvent.Reset();
                _transferFrom.Dispose();
                _transferFrom = null;
                _jobRunningErrorCode = ErrorCode.UnknownError;
                return false;
            }

            // Blocks until OnTransferEnd sets the event; Reset returns it to non-signalled.
            _transferEvent.WaitOne();
            _transferEvent.Reset();

            // _transferFrom is disposed but not set to null here; JobRunning_End clears it.
            _transferFrom.Dispose();

            _logger.Debug("JobRunning_Transfer End");

            return true;

        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // Stopping the running transfer lets it reach OnTransferEnd, which releases the wait
            // in JobRunning_Transfer before the base stop logic runs.
            if (_transferFrom != null)
                _transferFrom.Stop();
            return base.Stop(isStopForOtherJob);
        }

        protected override bool JobRunning_Compare()
        {
            //CopyBackup don't need compare
            return true;
        }

        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            // Clearing the field after the base end step means a later Stop call skips the
            // finished transfer.
            base.JobRunning_End(dtLastRunTime);
            _transferFrom = null;
        }

        #region ITransferEventListener Members

        public override void OnTransferStart()
        {
            // Starts speed measuring for this run; the overload with totals starts it again once
            // sizes are known.
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();  
        }

        public override void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            // RemainingSize starts at the full byte total and is reduced per finished item in
            // OnItemTransferEnd, so remaining time is always worked out from the bytes still left.
            _job.JobStatus.TotalCount = lTotalCount;
            
            _job.JobStatus.RemainingSize = llTotalSize;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            _job.JobStatus.Progress = GetProgress();
            _speedCalc.StartCalculation();
        }

        public override void OnItemTransferStart(TransferItem item)
        {
            // Only the first item fills CurrentItem here; after that, OnItemTransferEnd updates it
            // as each item finishes.
            if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
            {
                _job.JobStatus.CurrentItem = item.PathFrom;
            }
        }

        public override void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            // Runs for succeeded and failed items alike, so FinishedCount and progress count every
            // processed file, while SucceededCount counts only successes.
            ++_job.JobStatus.FinishedCount;
            _job.JobStatus.Progress = GetProgress();

            // Each item's size, failed or not, is fed to the speed calculator and taken off
            // RemainingSize, e.g. 500 MB remaining minus a 20 MB item gives 480 MB for the new
            // time estimate.
            _speedCalc.TransferBlock(item.Size);
            _job.JobStatus.RemainingSize -= item.Size;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            _job.JobStatus.CurrentItem = item.PathFrom;

            //item is transfered
            if (result.IsSucceeded == true)
            {
                ++_job.JobStatus.SucceededCount;
                _job.JobStatus.SucceededSize += item.Size;
            }
            else
            {
                FailedFile file = new FailedFile();
                file.FilePath = item.PathFrom;
                // A missing source on a network storage target is recorded as the NAS being
                // unreachable, matching how the whole-job result is mapped in OnTransferEnd.
                if (result.ErrCode == ErrorCode.SourceNotExist)
                {
                    if (_restoreJob.JobTarget == JobTarget.LocalNetworkStorage)
                    {
                        file.ErrorCode = ErrorCode.RestoreNasCannotReach;
                    }
                    else
                    {
                        file.ErrorCode = ErrorCode.SourceNotExist;
                    }
                }
                else
                {
                    file.ErrorCode = result.ErrCode;
                }
                
                _failedFileList.Add(file);
            }
        }

        public override void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
           
        }

        //After OnTransferEnd OnEndDir will be called
        public override void OnTransferEnd(TransferResult result)
        {
            try
            {
                // Progress is forced to 100 whatever the outcome, so a stopped or failed run also
                // shows as complete.
                if (_speedCalc != null)
                    _speedCalc.EndCalculation();
                //Complete all
                _job.JobStatus.Progress = 100;
                // Only a failed result changes _jobRunningErrorCode; NoError leaves any earlier
                // code in place.
                if (result.ErrCode != ErrorCode.NoError)
                {
                    if (result.ErrCode == ErrorCode.SourceNotExist)
                    {
                        if (_restoreJob.JobTarget == JobTarget.LocalNetworkStorage)
                        {
                            _jobRunningErrorCode = ErrorCode.RestoreNasCannotReach;
                        }
                        else
                        {
                            _jobRunningErrorCode = ErrorCode.SourceNotExist;
                        }
                    }
                    else
                    {
                        _jobRunningErrorCode = result.ErrCode;
                    }
                }
                
                // Releases JobRunning_Transfer; this must stay the last step of the try block so
                // the status is set before the runner thread goes on.
                _transferEvent.Set();

            }catch (Exception ex) { _logger.Error("OnTransferEnd", ex); }
        }

        public override FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            // The lock runs conflict decisions one at a time, which also keeps user dialogs from
            // overlapping.
            lock (this)
            {
                // Once the job is cancelled, every later conflict returns cancel without checking
                // any files.
                if (_isCancelled)
                {
                    return FileConflictAction.FCA_Cancel;
                }

                FileConflictAction action = FileConflictAction.FCA_NotReplace;

                //Target file is deleted
                if (File.Exists(target.PathTo) == false)
                {
                    action = FileConflictAction.FCA_Replace;
                    return action;
                }

                //File is same, so donnot replace
                if (source.ItemModifyTime == target.ItemModifyTime)
                {
                    action = FileConflictAction.FCA_NotReplace;
                    return action;
                }


                // Enum values without a case here keep the default of not replacing.
                switch (_restoreJob.RestoreOption.ConflictOpt)
                {
                    case ConflictOption.DonnotReplace:
                        action = FileConflictAction.FCA_NotReplace;
                        break;
                    case ConflictOption.ReplaceAlways:
                        action = FileConflictAction.FCA_Replace;
                        break;
                    case ConflictOption.ReplaceOld:
                        // Replaces only when the target's modify time is later than the source's;
                        // equal times have already returned above.
                        if (target.ItemModifyTime > source.ItemModifyTime)
                        {
                            action = FileConflictAction.FCA_Replace;
                        }
                        else
                        {
                            action = FileConflictAction.FCA_NotReplace;
                        }
                        break;
                    case ConflictOption.AskMe:
                        action = HandleConflict(source, target);
                        _logger.DebugFormat("User Selected {0}", action);
                        // Choosing cancel in the dialog also stops the transfer, so the remaining
                        // items are not processed.
                        if (action == FileConflictAction.FCA_Cancel && _transferFrom != null)
                        {
                            _logger.Debug("_transferFrom.Stop");
                            if (_transferFrom != null)
                            {
                                _transferFrom.Stop();
                            }
                        }
                        break;
                    case ConflictOption.Rename:
                        {
                            // The existing path is not overwritten: the item is sent to a free
                            // name and then written as a replace.
                            RenameFile(target);
                            action = FileConflictAction.FCA_Replace;
                            break;
                        }
                }
                return action;
            }
        }

        private void RenameFile(TransferItem target)
        {
            // Tries numbered names from 2 upward until one is free, e.g. with "report.txt" and
            // "report(2).txt" both present the item becomes "report(3).txt". Both PathTo and Name
            // of the item are changed.
            string extension = Path.GetExtension(target.PathTo);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(target.PathTo);
            string directoryName = Path.GetDirectoryName(target.PathTo);
            int count = 2;
            string destPath = target.PathTo;
            string destItem = null;
            while (Utilities.Common.FileAPI.IsFileExisting(destPath))
            {
                destItem = string.Format("{0}({1}){2}", fileNameWithoutExtension, count, extension);
                destPath = Utilities.Common.FileAPI.CombimePath(directoryName, destItem);
                count++;
            }
            target.PathTo = destPath;
            target.Name = destItem;
        }

        private FileConflictAction HandleConflict(TransferItem source, TransferItem target)
        {
            // The source item fills the "old" fields and the target item the "new" fields; Folder
            // and Name are set only when the source path is not empty.
            FileConflict conflict = new FileConflict();
            if (string.IsNullOrEmpty(source.PathFrom) == false)
            {
                conflict.Folder = Path.GetDirectoryName(source.PathFrom);
                conflict.Name = source.PathFrom;
            }
            conflict.NewFileModificationTime = Utilities.Common.Utility.DateTimeToFiletime(target.ItemModifyTime);
            conflict.NewFileSize = target.Size;
            conflict.OldFileModificationTime = Utilities.Common.Utility.DateTimeToFiletime(source.ItemModifyTime);
            conflict.OldFileSize = source.Size;

            ConflictActionUtility utility = new ConflictActionUtility
            {
                Conflict = conflict
            };

            ShowDialogEventArgs args = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, utility);
            // The dialog handler is expected to store the user's choice in the args during this
            // call, since the result is read straight after it.
            _evtDispatcher.OnShowDialog(this, args);
            return args.ActionUtility.SelectedAction;
        }

        private HDDRestoreConflictDecision ConvertConflictOption(ConflictOption opt)
        {
            HDDRestoreConflictDecision result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_AskUser;
            switch (opt)
            {
                case ConflictOption.DonnotReplace:
                    result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Skip;
                    break;
                case ConflictOption.ReplaceAlways:
                    result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Replace;
                    break;
                case ConflictOption.ReplaceOld:
                    result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Replace;
                    break;
                case ConflictOption.Rename:
                    result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Rename;
                    break;

                case ConflictOption.AskMe:
                    result = HDDRestoreConflictDecision.HDDRestoreConflictDecision_AskUser;
                    break;
            }
            return result;
        }
        #endregion

    }
}
