/*
 * Runs a restore job whose source is an optical disc, driving a native restore module through
 * TransferFromODD and the callbacks bundled into restoreOptions. JobRunning_Init loads the native
 * module and checks targets, then JobRunning_Transfer filters the selected files, seeds the job
 * status totals, starts the transfer and blocks on waitBackupEvent. The callbacks update the
 * shared job status, record failed files, route conflicts and source browsing to dialogs, and mark
 * user aborts. RestoreEndCallback stores the final error code and sets the event, which releases
 * the waiting transfer thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Migration;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using NBEngineLib;

namespace NorveTor.Runner
{
    class ODDRestoreJobRunner : RestoreJobRunner
    {
        /// <summary>
        /// Manual-reset event that starts unsignaled; only RestoreEndCallback sets it, and
        /// JobRunning_Transfer waits on it.
        /// </summary>
        private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);
        /// <summary>
        /// True once the transfer has started successfully; it blocks a second transfer start and
        /// decides whether Stop also stops the transfer.
        /// </summary>
        private bool isTransferring = false;
        RestoreOptions restoreOptions;

        public ODDRestoreJobRunner(Job job)
            : base(job)
        {
            // The options are built once per runner, with the callbacks bound as delegates to this
            // instance, and are handed to TransferFromODD when the transfer starts.
            restoreOptions = new RestoreOptions()
            {
                RestoreName = _restoreJob.JobName,
                RetoreDataPath = _restoreJob.NbiFilePath,
                TargetPath = _restoreJob.TargetPath,

                RestoreProgressCallback = RestoreProgressCallback,
                RestoreEndCallback = RestoreEndCallback,
                FileConflictCallback = FileConflictCallback,
                BrowseRestoreSourceCallback = BrowseRestoreSourceCallback,
                StopRestoreCallback = StopRestoreCallback
            };

            // Set conflict option
            restoreOptions.ConflictProcess = Convert(_restoreJob.RestoreOption.ConflictOpt);

            // Set password
            if (_restoreJob.RestoreOption.IsNeedPassword)
            {
                // The password is copied only when the job says one is needed; otherwise the
                // options keep their default.
                restoreOptions.Password = _restoreJob.RestoreOption.Password;
            }
        }

        #region Restore to ODD Running

        protected override bool JobRunning_Init()
        {
            // Init ODD native manager
            if (!ODDRestoreNativeManager.Singleton.Initialize())
            {
                _logger.Error("Can not load ODD Restore Module");
                _jobRunningErrorCode = ErrorCode.Failed;
                return false;
            }

            // Targets are checked only when no target path is set. In that case every root drive
            // must be accessible, and the path that IsAllTargetAccessible reports becomes the
            // first error parameter.
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                IList<string> targetFolders = GetAllRootDriver();

                string targetPath = string.Empty;
                if (!IsAllTargetAccessible(targetFolders, out targetPath))
                {
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;
                    _errorParameter1 = targetPath;
                    _errorParameter2 = _job.JobName;
                    return false;
                }
            }

            return true;
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // The base stop runs first. The transfer is stopped only if that succeeded and a
            // transfer is running, and the transfer's result then replaces the returned value.
            bool success = base.Stop(isStopForOtherJob);
            if (isTransferring && success && this._transferFrom != null)
            {
                success = this._transferFrom.Stop();
            }

            return success;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("ODD Restore job start");

            if (isTransferring)
            {
                return false;
            }

            // Get transfer items
            IList<TransferItem> items = GetAllODDTransferItems();
            // GetAllODDTransferItems returns null only when the job has no selection; an empty
            // selection passes with zero items.
            if (items == null)
            {
                _jobRunningErrorCode = ErrorCode.Failed;
                _logger.Error("No selected file list for ODD restore job");
                return false;
            }

            // job status
            _job.JobStatus.TotalCount = items.Count();
            _job.JobStatus.FinishedCount = 0;
            // The sum is taken after GetAllODDTransferItems has replaced SelectedFileList with the
            // filtered list, so it covers the same files as the items. For example, files of 10
            // and 30 bytes give TotalSize and RemainingSize of 40.
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _restoreJob.SelectedFileList.Sum(item => item.FileSize);

            // Start restore from ODD source
            _transferFrom = new TransferFromODD(items, restoreOptions);
            this.isTransferring = this._transferFrom.Start();

            if (!isTransferring)
            {
                _jobRunningErrorCode = ErrorCode.Failed;
                _logger.Error(@"_transferFrom.Start() Faild, Don't know why!");
                return false;
            }

            // Wait for complete
            waitBackupEvent.WaitOne();

            return true;
        }

        /// <summary>
        /// Get all transfer item
        /// </summary>
        /// <returns></returns>
        private IList<TransferItem> GetAllODDTransferItems()
        {
            // A null selection yields null, and JobRunning_Transfer then fails the job.
            if (null == _restoreJob.SelectedFileList)
            {
                return null;
            }

            // The selection is filtered against the NBI file and written back to the job, so later
            // status sums use the filtered list.
            List<RestoreFile> filesfilterd = RestorePointMigration.GetSelectedFiles(_restoreJob.SelectedFileList, this._restoreJob.NbiFilePath);
            this._restoreJob.SelectedFileList = filesfilterd;
            return _restoreJob.SelectedFileList.Select(f => new TransferItem()
            {
                PathFrom = f.FilePath.Replace(":", ""),
                PathTo = f.FilePath.Replace(":", ""),
                Size = f.FileSize,
                IsDir = false,
                ItemModifyTime = f.ModifiedTimeUTC,
                ItemCreationTime = f.CreateTimeUTC
            }).ToList();
        }
        #endregion

        #region Callback methods
        /// <summary>
        /// Convert conflict option
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        private Native.ConflictProcess Convert(ConflictOption option)
        {
            // Any option that no case matches falls back to not replacing.
            Native.ConflictProcess conflictProcess = Native.ConflictProcess.CP_DoNotReplace;
            switch (option)
            {
                case ConflictOption.DonnotReplace:
                    conflictProcess = Native.ConflictProcess.CP_DoNotReplace;
                    break;
                case ConflictOption.ReplaceAlways:
                    conflictProcess = Native.ConflictProcess.CP_AlwaysReplace;
                    break;
                case ConflictOption.ReplaceOld:
                    conflictProcess = Native.ConflictProcess.CP_ReplaceOld;
                    break;
                case ConflictOption.Rename:
                    conflictProcess = Native.ConflictProcess.CP_RenameKeepBoth;
                    break;
                case ConflictOption.AskMe:
                    conflictProcess = Native.ConflictProcess.CP_AskMe;
                    break;
            }

            return conflictProcess;
        }

        /// <summary>
        /// The meaning of progressOrState and remainingTimeOrFileSize depends on availInfo: in file
        /// mode they are a state and a file size, and in progress modes they are a percentage and a
        /// remaining time.
        /// </summary>
        private void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, string currentFile, int lNBErrorCode)
        {
            NB_ERROR_CODE nb_ErrorCode = (NB_ERROR_CODE)lNBErrorCode;
            _logger.DebugFormat("RestoreProgressCallback,ProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}", availInfo, progressOrState, remainingTimeOrFileSize, currentFile, nb_ErrorCode);
            switch (availInfo)
            {
                case ProgressAvailableInfo.PAI_File:
                    // The first reported file always becomes the current item. After that, only
                    // reports with a positive size replace it.
                    if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }

                    if (remainingTimeOrFileSize > 0)
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }

                    // A state of 1 counts the file as succeeded and adds the long argument as its
                    // size. Any other state counts as a failure only when the native code is not
                    // EC_SUCCESS; otherwise the report is ignored.
                    if (progressOrState == 1)
                    {
                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += remainingTimeOrFileSize;
                    }
                    else if (nb_ErrorCode != NB_ERROR_CODE.EC_SUCCESS)
                    {
                        FailedFile failedFile = new FailedFile();
                        failedFile.FilePath = currentFile;
                        failedFile.ErrorCode = NBErrorCodeConverter.Convert(nb_ErrorCode);
                        _failedFileList.Add(failedFile);
                    }
                    break;
                case ProgressAvailableInfo.PAI_Progress:
                    // The percentage is clamped, so a report of 120 stores 100. Remaining time is
                    // updated even when the percentage is unchanged.
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100)
                        {
                            _job.JobStatus.Progress = 100;
                        }
                        else
                        {
                            _job.JobStatus.Progress = progressOrState;
                        }
                    }

                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                case ProgressAvailableInfo.PAI_Both:
                    // Both mode always replaces the current item and then applies the same
                    // clamping as progress mode.
                    _job.JobStatus.CurrentItem = currentFile;
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100)
                        {
                            _job.JobStatus.Progress = 100;
                        }
                        else
                        {
                            _job.JobStatus.Progress = progressOrState;
                        }
                    }

                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
            }
        }

        private void RestoreEndCallback(int result)
        {
            NB_ERROR_CODE nB_ERROR_CODE = (NB_ERROR_CODE)result;
            _logger.DebugFormat("RestoreEndCallback:RestoreResult,{0}",result);

            // This assignment is unconditional, so it replaces any code set earlier, including
            // UserAbort from StopRestoreCallback.
            _jobRunningErrorCode = NBErrorCodeConverter.Convert(nB_ERROR_CODE);

            // Setting the event must come after the error code is stored, so that
            // JobRunning_Transfer resumes with the final result in place.
            waitBackupEvent.Set();
        }

        private FileConflictAction FileConflictCallback(FileConflict fileConflict)
        {
            ConflictActionUtility conflictActionUtility = new ConflictActionUtility();
            conflictActionUtility.Conflict = fileConflict;

            // The conflict is wrapped in an action utility so the dialog handler can read it and
            // write back its choice.
            ShowDialogEventArgs e = new ShowDialogEventArgs(Event.ActionType.Restore_ODD, ActionEvent.FileConflict, conflictActionUtility);

            // The dialog sets the selected action on the action utility
            _evtDispatcher.OnShowDialog(this, e);
            return e.ActionUtility.SelectedAction;
        }

        private System.IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, string sourceName, string drive)
        {
            _logger.DebugFormat("BrowseRestoreSourceCallback, type:{0} sourceName:{1}, drive:{2}", type, sourceName, drive);
            ODDRestoreActionUtility odDRestoreActionUtility = new ODDRestoreActionUtility();
            odDRestoreActionUtility.SourceType = type;
            odDRestoreActionUtility.SourceName = sourceName;
            odDRestoreActionUtility.Drive = drive;
            // Source type, name and drive are passed to the browse dialog, which may fill in
            // SelectedPath.
            ShowDialogEventArgs showDialogEventArgs = new ShowDialogEventArgs(Event.ActionType.Restore_ODD, ActionEvent.Restore_ODD_Browse, odDRestoreActionUtility);

            _evtDispatcher.OnShowDialog(this, showDialogEventArgs);

            if (!string.IsNullOrEmpty(showDialogEventArgs.ActionUtility.SelectedPath))
            {
                // Marshal.StringToBSTR allocates unmanaged memory that is not freed here, so the
                // receiver of the pointer must release it.
                return Marshal.StringToBSTR(showDialogEventArgs.ActionUtility.SelectedPath);
            }

            // A zero pointer is returned when the dialog left no path.
            return System.IntPtr.Zero;
        }

        private bool StopRestoreCallback()
        {
            _logger.Debug("StopRestoreCallback");
            // UserAbort is recorded only if no earlier error was set, so a prior failure code is
            // kept; the callback always returns true.
            if (_jobRunningErrorCode == Error.ErrorCode.Success)
            {
                _jobRunningErrorCode = ErrorCode.UserAbort;
            }

            return true;
        }
        #endregion
    }
}
