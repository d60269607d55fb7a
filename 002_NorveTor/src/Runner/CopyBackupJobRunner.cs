/*
 * Runs a copy backup in two steps called by the base runner. JobRunning_Init checks that the
 * target is reachable, connecting to a NAS if needed, checks that the battery allows the run, and
 * creates the job folder. JobRunning_Transfer checks free space, sets the status totals, starts a
 * transfer into that folder and blocks until OnTransferEnd sets the event. The ITransferCallback
 * methods update the shared JobStatus, the speed estimate and the failed-file list as items
 * finish.
 */
using System;
using System.Threading;
using NorveTor.Error;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Utilities.Common;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace NorveTor.Runner
{
    /// <summary>
    /// Copy backup: the changed files are copied as they are into Target/JobID/..., where copy
    /// restore looks for them; each copied file is recorded in the job's history database.
    /// </summary>
    public class CopyBackupJobRunner : BackupJobRunner, ITransferCallback
    {
        /// <summary>
        /// 100 MiB (104,857,600 bytes) that must stay free on the target on top of the size of the
        /// changed files.
        /// </summary>
        private const long reserved_space = 100L * 1024 * 1024;
        private ManualResetEvent _transferEvent;
        private SpeedCalculator _speedCalc = new SpeedCalculator(10 * 1024 * 1024);

        public CopyBackupJobRunner(BackupJob job) : base(job) { }

        private string TargetRoot
        {
            // Each job writes below its own id under the target path, so jobs sharing a target
            // keep their files apart.
            get { return Path.Combine(_bkJob.TargetPath, _job.JobID); }
        }

        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                return false;
            }
            // An unreachable NAS gets one connection attempt before the run fails; any other
            // unreachable target fails at once with TargetNotExist.
            if (!BackupJob.IsTargetAccessible(_bkJob))
            {
                if (_bkJob.JobTarget == JobTarget.LocalNetworkStorage)
                {
                    if (ConnectToLocalNetwork(_bkJob.TargetPath) != ShowDialogResult.SDR_Ok)
                    {
                        _jobRunningErrorCode = ErrorCode.NASCannotAccessed;
                        return false;
                    }
                }
                else
                {
                    _jobRunningErrorCode = ErrorCode.TargetNotExist;
                    return false;
                }
            }
            if (IsNeedStopJobByBatteryStatus())
            {
                _jobRunningErrorCode = ErrorCode.BatteryLow;
                return false;
            }
            try
            {
                Directory.CreateDirectory(TargetRoot);
            }
            catch (Exception ex)
            {
                _logger.Error("CopyBackupJobRunner create " + TargetRoot, ex);
                _jobRunningErrorCode = ErrorCode.DirectoryCreatedFailed;
                // The folder path goes into the error parameter so the error can name the folder
                // that could not be created.
                _errorParameter1 = TargetRoot;
                return false;
            }
            return true;
        }

        protected override bool JobRunning_Transfer()
        {
            // A missing store or no changed files means there is nothing to copy, which counts as
            // success.
            if (_transferFileStore == null || _transferFileStore.TotalChangedFileCount <= 0)
            {
                return true;
            }
            long requiredSpace = _transferFileStore.TotalChangedFileSize;
            // Example: 1 GiB of changes needs more than 1,178,599,424 bytes free. Exactly that
            // amount also fails, because the test is <=.
            if (Utility.GetAvailableFreeSpace(_bkJob.TargetPath) <= requiredSpace + reserved_space)
            {
                _jobRunningErrorCode = ErrorCode.BackupOutOfSpace;
                return false;
            }
            _job.JobStatus.TotalCount = _transferFileStore.TotalChangedFileCount;
            _job.JobStatus.TotalSize = requiredSpace;
            // RemainingSize starts at the full size and is reduced by each ended item in
            // OnItemTransferEnd.
            _job.JobStatus.RemainingSize = requiredSpace;
            _job.JobStatus.FinishedCount = 0;

            _transferEvent = new ManualResetEvent(false);
            _transferTo = new TransferToHDDForCopyBackup(TargetRoot, _transferFileStore, this);
            // The wait happens only after a successful start, because only OnTransferEnd sets the
            // event; without that call the wait would not return.
            if (!_isCancelled && _transferTo.Start())
            {
                _transferEvent.WaitOne();
            }
            // Clearing the field after disposal keeps Stop from reaching a finished transfer.
            _transferTo.Dispose();
            _transferTo = null;
            // Failures on single files do not fail this step; only cancellation does. A failed
            // overall result reaches the runner through the error code that OnTransferEnd set.
            return !_isCancelled;
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // Stops a copy in progress; the field is null when no transfer is running.
            _transferTo?.Stop();
            return base.Stop(isStopForOtherJob);
        }

        protected override bool CanAutoResume()
        {
            // A pause for another job always resumes. A missing target or NAS resumes once the
            // target is reachable again, and low battery resumes once the battery status allows
            // it. Any other error does not resume automatically.
            switch (_job.Error.ErrorCode)
            {
                case ErrorCode.TempAbortForOtherJob:
                    return true;
                case ErrorCode.TargetNotExist:
                case ErrorCode.NASCannotAccessed:
                    return BackupJob.IsTargetAccessible(_bkJob);
                case ErrorCode.BatteryLow:
                    return CanAutoResumeByBatteryStatus();
                default:
                    return false;
            }
        }

        #region ITransferCallback

        public void OnTransferStart()
        {
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();
        }

        public void OnTransferStart(int lTotalCount, long llTotalSize)
        {
        }

        public void OnItemTransferStart(TransferItem item)
        {
            _job.JobStatus.CurrentItem = item.PathFrom;
        }

        public FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            // A file already at the target is always overwritten, so the target holds the latest
            // copy.
            return FileConflictAction.FCA_Replace;
        }

        public void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            // The lock keeps the counter, size and speed updates for one item together in case
            // items end concurrently.
            lock (this)
            {
                _job.JobStatus.FinishedCount++;
                _speedCalc.TransferBlock(item.Size);
                // Every ended item, failed or not, lowers the remaining size and counts as
                // finished, so progress reaches the total even when some files fail.
                _job.JobStatus.RemainingSize -= item.Size;
                _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
                if (result.IsSucceeded)
                {
                    // Only copied files get a new backup time and are written to the history
                    // database.
                    item.LastBackupTime = DateTime.Now;
                    UpdateTransferredItems(new[] { item });
                    _job.JobStatus.SucceededCount++;
                    _job.JobStatus.SucceededSize += item.Size;
                }
                else if (result.TransferError != TransferError.Cancelled)
                {
                    _failedFileList.Add(new FailedFile
                    {
                        FilePath = item.PathFrom,
                        ErrorCode = result.ErrCode,
                        HResult = result.HResult,
                        RawMessage = result.Exception != null ? result.Exception.Message : null
                    });
                }
                _job.JobStatus.Progress = GetProgress();
            }
        }

        public void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
        }

        public void OnTransferEnd(TransferResult result)
        {
            _speedCalc.EndCalculation();
            if (result != null && !result.IsSucceeded)
            {
                _jobRunningErrorCode = result.ErrCode;
            }
            // Progress is set to 100 even after a failed or stopped transfer, and setting the
            // event then releases the wait in JobRunning_Transfer.
            _job.JobStatus.Progress = 100;
            _transferEvent.Set();
        }

        #endregion
    }
}
