/*
 * Restores a drive backup through a native engine. The constructor packs the job settings and five
 * callbacks into a DriveRestoreOptions. When no target path is given, JobRunning_Init checks the
 * local root drives. JobRunning_Transfer then starts a TransferFromOldDrive and blocks on a
 * manual-reset event. The engine reports through the callbacks: progress and per-file results
 * update the shared JobStatus and the failed-file list, and conflicts and source browsing are
 * raised as dialog events. The end callback records the result code and sets the event, so the
 * transfer method can dispose the transfer and return.
 */
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Microsoft.Win32;
using NBEngineLib;
using DeviceManage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace NorveTor.Runner
{
    class OldDriveRestoreJobRunner : RestoreJobRunner
    {
        /// <summary>
        /// Starts unsignaled and is set only by RestoreEndCallback, which releases the thread
        /// waiting in JobRunning_Transfer.
        /// </summary>
        private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);
        private DriveRestoreOptions restoreOptions;
        /// <summary>
        /// Holds the result of Start and makes a repeated JobRunning_Transfer call return false;
        /// nothing in this class clears it.
        /// </summary>
        private bool isTransferring;

        public OldDriveRestoreJobRunner(Job job)
            : base(job)
        {
            // The callbacks are bound to this instance, so the engine's calls update this runner's
            // job status, error code and wait event.
            restoreOptions = new DriveRestoreOptions()
            {
                BackupArchivePath = _restoreJob.BackupArchivePath,
                RestoreName = _restoreJob.JobName,
                RetoreDataPath = _restoreJob.NbiFilePath,
                TargetPath = _restoreJob.TargetPath,
                RestoreProgressCallback = RestoreProgressCallback,
                RestoreEndCallback = RestoreEndCallback,
                FileConflictCallback = FileConflictCallback,
                BrowseRestoreSourceCallback = BrowseRestoreSourceCallback,
                StopRestoreCallback = StopRestoreCallback,

            };

            // Without a selected drive, the letter and sector range are set explicitly to empty
            // and zero rather than left as they were.
            if (_restoreJob.SelectedDriveItem != null)
            {
                restoreOptions.SelectedDrive.i64StartSector = _restoreJob.SelectedDriveItem.StartSector;
                restoreOptions.SelectedDrive.i64NumofSectors = _restoreJob.SelectedDriveItem.NumofSectors;
                restoreOptions.SelectedDrive.szDriveLetter = _restoreJob.SelectedDriveItem.Letter;
            }
            else
            {
                restoreOptions.SelectedDrive.szDriveLetter = string.Empty;
                restoreOptions.SelectedDrive.i64StartSector = 0;
                restoreOptions.SelectedDrive.i64NumofSectors = 0;

            }
            // Maps the job's conflict choice onto the native enum through the Convert method
            // below.
            restoreOptions.ConflictProcess = Convert(_restoreJob.RestoreOption.ConflictOpt);

            // The password is copied only when the job flags it as needed.
            if (_restoreJob.RestoreOption.IsNeedPassword)
            {
                restoreOptions.Password = _restoreJob.RestoreOption.Password;
            }
        }

        /// <summary>
        /// If target path is null or empty, then need to check all local drive
        /// </summary>
        protected override bool JobRunning_Init()
        {

            // Only an empty target path triggers the check. Every root drive must then be
            // accessible, or Init fails before any transfer starts.
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                //need to check destination
                IList<string> allTargetDrive = GetAllRootDriver();
                string errorPath = string.Empty;

                // On failure, errorPath names the inaccessible drive, and the error parameters
                // carry that path and the job name.
                if (!IsAllTargetAccessible(allTargetDrive, out errorPath))
                {
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;
                    _errorParameter1 = errorPath;
                    _errorParameter2 = _job.JobName;
                    return false;
                }
            }
            return true;
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // The engine transfer is stopped only if the base stop succeeded and a transfer is
            // still assigned. Its result then replaces the base result.
            bool ret = base.Stop(isStopForOtherJob);
            if (ret && _transferFrom != null && _transferFrom != null)
            {
                ret = _transferFrom.Stop();
            }
            return ret;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("OldDriveRestoreJobRunner start");
            // Guards against starting a second engine transfer from the same runner.
            if (isTransferring)
                return false;

            var allDriveTransferItems = GetAllDriveTransferItems();

            // The count comes from the transfer items, but the sizes come from SelectedFileList.
            // For example, files of 10, 20 and 30 bytes give a TotalSize and RemainingSize of 60.
            _job.JobStatus.TotalCount = allDriveTransferItems.Count();
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _restoreJob.SelectedFileList.Sum(item => item.FileSize);
            _transferFrom = new TransferFromOldDrive(allDriveTransferItems, restoreOptions);

            isTransferring = _transferFrom.Start();
            // If Start fails, the extension error reported by the transfer is kept and converted
            // into the job's error code.
            if (!isTransferring)
            {
                var transferFrom = _transferFrom as TransferFromOldDrive;
                _extensionErrorInfo = transferFrom.ErrorInfo;
                var errorCode = ExtensionErrorCodeConverter.Convert(transferFrom.ErrorInfo);
                _jobRunningErrorCode = errorCode;
                _logger.Error("_transferFrom.Start() Faild, Don't know why!");
                return false;
            }

            // Blocks until RestoreEndCallback sets the event. Clearing _transferFrom afterwards
            // makes a later Stop skip the engine stop.
            waitBackupEvent.WaitOne();
            _transferFrom.Dispose();
            _transferFrom = null;
            return true;
        }

        private IList<TransferItem> GetAllDriveTransferItems()
        {
            var selectedMedias = new List<TransferItem>();

            return selectedMedias;
        }

        private NorveTor.Native.ConflictProcess Convert(ConflictOption option)
        {
            // Any option not matched below falls back to CP_DoNotReplace.
            NorveTor.Native.ConflictProcess returnValue = ConflictProcess.CP_DoNotReplace;
            switch (option)
            {
                case ConflictOption.DonnotReplace:
                    returnValue = ConflictProcess.CP_DoNotReplace;
                    break;
                case ConflictOption.ReplaceAlways:
                    returnValue = ConflictProcess.CP_AlwaysReplace;
                    break;
                case ConflictOption.ReplaceOld:
                    returnValue = ConflictProcess.CP_ReplaceOld;
                    break;
                case ConflictOption.Rename:
                    returnValue = ConflictProcess.CP_RenameKeepBoth;
                    break;
                case ConflictOption.AskMe:
                    returnValue = ConflictProcess.CP_AskMe;
                    break;
            }
            return returnValue;

        }

        /// <summary>
        /// The meaning of the arguments depends on availInfo. For PAI_File, progressOrState is a
        /// result state and the long is a file size; otherwise they are a percentage and a
        /// remaining time.
        /// </summary>
        private void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, string currentFile, int lNBErrorCode)
        {
            NB_ERROR_CODE ecError = (NB_ERROR_CODE)lNBErrorCode;
            _logger.DebugFormat("RestoreProgressCallback,ProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}",
                availInfo, progressOrState, remainingTimeOrFileSize, currentFile, ecError);

            switch (availInfo)
            {
                case ProgressAvailableInfo.PAI_File:
                    // CurrentItem is updated when it is still empty or when the reported file size
                    // is positive.
                    if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }
                    if (remainingTimeOrFileSize > 0)
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }

                    // State 1 counts the file as succeeded and adds its size. Any other state is
                    // recorded as a failed file only when the error code is not EC_SUCCESS.
                    if (progressOrState == 1)//SUCCESS
                    {
                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += remainingTimeOrFileSize;
                    }
                    else// failed
                    {
                        if (ecError != NB_ERROR_CODE.EC_SUCCESS)
                        {
                            FailedFile failedFile = new FailedFile();
                            failedFile.FilePath = currentFile;
                            failedFile.ErrorCode = NBErrorCodeConverter.Convert(ecError);
                            _failedFileList.Add(failedFile);
                        }
                    }
                    break;
                case ProgressAvailableInfo.PAI_Progress:
                    // Progress above 100 is clamped, so 105 is stored as 100.
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100)
                            _job.JobStatus.Progress = 100;
                        else
                            _job.JobStatus.Progress = progressOrState;
                    }
                        
                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                case ProgressAvailableInfo.PAI_Both:
                    // Unlike PAI_Progress, this case also replaces the current item
                    // unconditionally.
                    _job.JobStatus.CurrentItem = currentFile;
                    if (progressOrState != _job.JobStatus.Progress)
                    {
                        if (progressOrState > 100)
                            _job.JobStatus.Progress = 100;
                        else
                            _job.JobStatus.Progress = progressOrState;
                    }

                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                case ProgressAvailableInfo.PAI_None:
                    break;
            }
        }

        private void RestoreEndCallback(int result)
        {
            NB_ERROR_CODE ecError = (NB_ERROR_CODE)result;
            _logger.DebugFormat("RestoreEndCallback:RestoreResult", result);

            // The converted end code overwrites any earlier _jobRunningErrorCode, including a
            // UserAbort set by StopRestoreCallback.
            _jobRunningErrorCode = NBErrorCodeConverter.Convert(ecError);
            // Releases JobRunning_Transfer so it can dispose the transfer and return.
            waitBackupEvent.Set();
        }

        private FileConflictAction FileConflictCallback(FileConflict fileConflict)
        {
            ConflictActionUtility utility = new ConflictActionUtility();
            utility.Conflict = fileConflict;

            // The action read from the same event args after dispatch is what the engine receives.
            ShowDialogEventArgs e = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, utility);
            _evtDispatcher.OnShowDialog(this, e);

            return e.ActionUtility.SelectedAction;
        }

        private IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, string sourceName, string drive)
        {
            _logger.DebugFormat("BrowseRestoreSourceCallback, type:{0} sourceName:{1}, drive:{2}", type, sourceName, drive);

            ODDRestoreActionUtility utility = new ODDRestoreActionUtility();
            utility.SourceType = type;
            utility.SourceName = sourceName;
            utility.Drive = drive;

            ShowDialogEventArgs e = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.Restore_ODD_Browse, utility);
            _evtDispatcher.OnShowDialog(this, e);

            // An empty or null selection returns IntPtr.Zero to the engine.
            if (!string.IsNullOrEmpty(e.ActionUtility.SelectedPath))
            {
                // Marshal.StringToBSTR allocates an unmanaged BSTR, and this method does not free
                // it.
                return System.Runtime.InteropServices.Marshal.StringToBSTR(e.ActionUtility.SelectedPath);
            }
            else
                return IntPtr.Zero;
        }



        private bool StopRestoreCallback()
        {
            _logger.Debug("StopRestoreCallback");

            // UserAbort is recorded only if no earlier error was set. The method returns true to
            // the engine in every case.
            if (_jobRunningErrorCode == ErrorCode.None)
                _jobRunningErrorCode = ErrorCode.UserAbort;

            return true;
        }

    }
}
