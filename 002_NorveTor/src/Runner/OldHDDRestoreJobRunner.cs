/*
 * Restores files from a backup archive through a separately loaded restore module, turning the
 * job's selected files into transfer items and blocking until the module reports the end of the
 * restore. The constructor builds one RestoreOptions object that carries the job's paths, conflict
 * policy, optional password and this class's callbacks. JobRunning_Init loads the module and
 * checks drives, then JobRunning_Transfer starts TransferFromODD and waits on waitBackupEvent. The
 * callbacks update the shared job status, ask the user through dialog events, and
 * RestoreEndCallback records the final code and sets the event that releases the waiting thread.
 */
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Migration;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using NBEngineLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NorveTor.Runner
{
    class OldHDDRestoreJobRunner : RestoreJobRunner
    {
        private RestoreOptions restoreOptions;
        /// <summary>
        /// Created unsignalled; only RestoreEndCallback sets it, and nothing shown resets it.
        /// </summary>
        private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the result of Start; Stop relies on it to decide whether the running transfer must
        /// also be stopped.
        /// </summary>
        private bool isTransferring = false;

        public OldHDDRestoreJobRunner(Job job)
            :base(job)
        {
            restoreOptions = new RestoreOptions
            {
                BackupArchivePath = _restoreJob.BackupArchivePath,
                RestoreName = _restoreJob.JobName,
                RetoreDataPath = _restoreJob.NbiFilePath,
                TargetPath = _restoreJob.TargetPath,
                RestoreProgressCallback = RestoreProgressCallback,
                RestoreEndCallback = RestoreEndCallback,
                FileConflictCallback = FileConflictCallback,
                BrowseRestoreSourceCallback = BrowseRestoreSourceCallback,
                StopRestoreCallback = StopRestoreCallback
            };

            // Any ConflictOption not matched in Convert falls back to not replacing existing
            // files.
            restoreOptions.ConflictProcess = Convert(_restoreJob.RestoreOption.ConflictOpt);
            // The password is copied only when the job says one is needed; otherwise
            // RestoreOptions keeps its default.
            if (_restoreJob.RestoreOption.IsNeedPassword)
            {
                restoreOptions.Password = _restoreJob.RestoreOption.Password;
            }
            
        }

        protected override bool JobRunning_Init()
        {
            // 0. check if ODD restore is enabled
            if (!ODDRestoreNativeManager.Singleton.Initialize())
            {
                this._logger.Error("Can not load ODD Restore Module");
                _jobRunningErrorCode = ErrorCode.Failed;
                return false;
            }

            // 1. collect the target drives, only needed when target path is empty
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                // An empty target path gives no single destination, so every root drive from
                // GetAllRootDriver is checked instead.
                IList<string> targetDriverList = GetAllRootDriver();
                // 2. is path accessible
                string errDriver = string.Empty;
                if (!IsAllTargetAccessible(targetDriverList, out errDriver))
                {
                    // The first inaccessible drive and the job name become the two error
                    // parameters.
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;
                    _errorParameter1 = errDriver;
                    _errorParameter2 = _job.JobName;
                    return false;
                }
            }
            return true;
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // The transfer itself is stopped only after the base stop succeeds, and its result
            // then decides the return value.
            bool stopped = base.Stop(isStopForOtherJob);

            // if transferring, break the transferring loop
            if (this.isTransferring && stopped && _transferFrom != null)
            {
                stopped = _transferFrom.Stop();
            }
            return stopped;
        }

        protected override bool JobRunning_Transfer()
        {
            this._logger.Debug("Old HDD Restore job start");
            if (this.isTransferring)
            {
                // Refuses to start a second transfer while one has already started.
                return false;
            }
            IList<TransferItem> itemList = GetAllODDTransferItems();
            // Null means the job has no selection at all, which fails the job.
            if (itemList == null)
            {
                this._jobRunningErrorCode = ErrorCode.Failed;
                _logger.Error("No selected file list for Old HDD Restore job");
                return false;
            }
            _job.JobStatus.TotalCount = itemList.Count();
            _job.JobStatus.FinishedCount = 0;
            // The sizes are summed from SelectedFileList, which GetAllODDTransferItems has just
            // replaced with the resolved list, so they match the items; files of 10, 20 and 30
            // bytes give 60 for both totals.
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _restoreJob.SelectedFileList.Sum(item => item.FileSize);

            _transferFrom = new TransferFromODD(itemList, restoreOptions);
            isTransferring = _transferFrom.Start();

            if (false == isTransferring)
            {
                this._jobRunningErrorCode = ErrorCode.Failed;
                _logger.Error("_transferFrom.Start() Faild, Don't know why!");
                return false;
            }

            // There is no timeout, so this thread stays here until RestoreEndCallback sets the
            // event.
            waitBackupEvent.WaitOne();

            //cleanup
            _transferFrom.Dispose();
            // Cleared so a later Stop does not call into a disposed transfer.
            _transferFrom = null;

            return true;
        }

        private IList<TransferItem> GetAllODDTransferItems()
        {
            if (null != _restoreJob.SelectedFileList)
            {
                // The selection is resolved against the NBI file and written back, so later size
                // sums use the resolved entries.
                List<RestoreFile> fileList = RestorePointMigration.GetSelectedFiles(_restoreJob.SelectedFileList, _restoreJob.NbiFilePath);
                this._restoreJob.SelectedFileList = fileList;
                // Every colon is removed and both paths are the same, so "C:\Docs\a.txt" becomes
                // "C\Docs\a.txt" on each side; every entry is treated as a file.
                return _restoreJob.SelectedFileList.Select((f) =>
                    new TransferItem
                    {
                        PathFrom = f.FilePath.Replace(":", ""),
                        PathTo = f.FilePath.Replace(":", ""),
                        Size = f.FileSize,
                        IsDir = false,
                        ItemModifyTime = f.ModifiedTimeUTC,
                        ItemCreationTime = f.CreateTimeUTC
                    }).ToList();
            }
            // With no selection this returns null, and JobRunning_Transfer then fails the job.
            return null;
        }

        private ConflictProcess Convert(ConflictOption option)
        {
            // Default used when the option matches none of the cases below.
            ConflictProcess conflict = ConflictProcess.CP_DoNotReplace;
            switch (option)
            {
                case ConflictOption.DonnotReplace:
                    conflict = ConflictProcess.CP_DoNotReplace;
                    break;

                case ConflictOption.ReplaceAlways:
                    conflict = ConflictProcess.CP_AlwaysReplace;
                    break;

                case ConflictOption.ReplaceOld:
                    conflict = ConflictProcess.CP_ReplaceOld;
                    break;

                case ConflictOption.Rename:
                    conflict = ConflictProcess.CP_RenameKeepBoth;
                    break;

                case ConflictOption.AskMe:
                    conflict = ConflictProcess.CP_AskMe;
                    break;
            }
            return conflict;
        }

        #region ODD callbacks

        private void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, string currentFile, int lNBErrorCode)
        {
            // The module reports its error as an int, cast here to NB_ERROR_CODE for logging and
            // conversion.
            NB_ERROR_CODE nbErrCode = (NB_ERROR_CODE)lNBErrorCode;

            this._logger.DebugFormat("RestoreProgressCallback,ProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}",
                availInfo, progressOrState, remainingTimeOrFileSize, currentFile, nbErrCode);

            switch (availInfo)
            {
                case ProgressAvailableInfo.PAI_File:
                    // The first file notice always sets the current item; later ones replace it
                    // only when the reported size is positive.
                    if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }
                    if (remainingTimeOrFileSize > 0)
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }
                    // file or folder done
                    if (FILE_PROGRESS_NOTIFICATION_STATE.FPN_STATE_DONE == (FILE_PROGRESS_NOTIFICATION_STATE)progressOrState)
                    {
                        // In the done state the long argument is the file size, so it adds to the
                        // succeeded size.
                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += remainingTimeOrFileSize;
                    }
                    else if (nbErrCode != NB_ERROR_CODE.EC_SUCCESS)
                    {
                        // A file that is not done but carries an error code is recorded as failed,
                        // with the code mapped to this program's ErrorCode.
                        FailedFile failedFile = new FailedFile()
                        {
                            FilePath = currentFile,
                            ErrorCode = NBErrorCodeConverter.Convert(nbErrCode)
                        };
                        this._failedFileList.Add(failedFile);
                    }
                    break;
                case ProgressAvailableInfo.PAI_Progress:
                    // Values above 100 are clamped, so 105 is stored as 100.
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100) { _job.JobStatus.Progress = 100; }
                        else
                            _job.JobStatus.Progress = progressOrState;
                    }

                    // In this case the long argument is the remaining time, not a size.
                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                case ProgressAvailableInfo.PAI_Both:
                    // Unlike PAI_File, the current item is replaced on every notice, along with
                    // progress and remaining time.
                    _job.JobStatus.CurrentItem = currentFile;
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100) { _job.JobStatus.Progress = 100; }
                        else
                            _job.JobStatus.Progress = progressOrState;
                    }
                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                case ProgressAvailableInfo.PAI_None:
                default:
                    break;
            }
        }

        private void RestoreEndCallback(int result)
        {
            NB_ERROR_CODE nbErrCode = (NB_ERROR_CODE)result;
            this._logger.DebugFormat("RestoreEndCallback:RestoreResult,{0}", result);

            // This assignment replaces any earlier code, including UserAbort set by
            // StopRestoreCallback.
            _jobRunningErrorCode = NBErrorCodeConverter.Convert(nbErrCode);
            
            // Releases JobRunning_Transfer from its wait.
            waitBackupEvent.Set();
        }

        private FileConflictAction FileConflictCallback(FileConflict fileConflict)
        {
            ConflictActionUtility utility = new ConflictActionUtility();
            utility.Conflict = fileConflict;

            ShowDialogEventArgs evt = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, utility);
            // The user's choice is read from the utility as soon as the dispatcher returns.
            _evtDispatcher.OnShowDialog(this, evt);

            return evt.ActionUtility.SelectedAction;
        }

        private IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, string sourceName, string drive)
        {
            this._logger.DebugFormat("BrowseRestoreSourceCallback, type:{0} sourceName:{1}, drive:{2}", type, sourceName, drive);

            ODDRestoreActionUtility utility = new ODDRestoreActionUtility();
            utility.SourceType = type;
            utility.SourceName = sourceName;
            utility.Drive = drive;

            ShowDialogEventArgs evt = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.Restore_ODD_Browse, utility);
            _evtDispatcher.OnShowDialog(this, evt);

            // A null or empty selection returns IntPtr.Zero to the module.
            if (!string.IsNullOrEmpty(evt.ActionUtility.SelectedPath))
            {
                // StringToBSTR allocates an unmanaged BSTR that this method does not free; the
                // pointer goes to the caller.
                return System.Runtime.InteropServices.Marshal.StringToBSTR(evt.ActionUtility.SelectedPath);
            }
            return IntPtr.Zero;
        }

        private Boolean StopRestoreCallback()
        {
            this._logger.Debug("StopRestoreCallback");
            // Only a Success code becomes UserAbort, so an earlier failure code is kept; the
            // method always returns true.
            if (_jobRunningErrorCode == ErrorCode.Success)
            {
                _jobRunningErrorCode = ErrorCode.UserAbort;
            }
            return true;
        }
        #endregion
    }
}
