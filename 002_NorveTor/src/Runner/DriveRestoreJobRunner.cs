/*
 * Runs a restore job from a drive-based backup. The constructor packs the job's settings and five
 * callbacks into a DriveRestoreOptions. JobRunning_Init checks that the target drives are
 * reachable. JobRunning_Transfer starts a TransferFromDrive and blocks until the end callback
 * releases it. During the run, the progress callback turns named steps and per-step percentages
 * into one weighted overall progress value. The conflict and browse callbacks raise show-dialog
 * events and hand the user's choice back to the transfer.
 */
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using NBEngineLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorveTor.Runner
{
    class DriveRestoreJobRunner : RestoreJobRunner
    {

        /// <summary>
        /// Built once in the constructor and passed to every TransferFromDrive this runner creates.
        /// </summary>
        private DriveRestoreOptions restoreOptions;
        /// <summary>
        /// Starts unsignaled; JobRunning_Transfer waits on it and RestoreEndCallback sets it.
        /// </summary>
        private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set from the result of Start, so a second JobRunning_Transfer call after a successful
        /// start returns false at once.
        /// </summary>
        private bool isTransferring = false;

        #region Properties
        /// <summary>
        /// Share of the overall 0–100 progress given to each named step; the weights add up to 100
        /// (5 + 35 + 30 + 30).
        /// </summary>
        IDictionary<string, int> stepWeightingFactorDictionary = new Dictionary<string, int> { 
            { "Prepare start", 5 }, 
            { "Prepare end", 35 },
            { "CreateFilesListThread", 30},
            { "RestoreImage", 30}
        };
        /// <summary>
        /// Name of the last step the progress callback reported, whether or not it is in the
        /// weighting table.
        /// </summary>
        string currentStep = string.Empty;
        /// <summary>
        /// Overall progress at the moment the current weighted step began; the step's own
        /// percentage is scaled and added to this.
        /// </summary>
        int stepProgressValue = 0;
        /// <summary>
        /// Starts at 5 but is replaced by weight / 100 at the first known step, for example 0.30
        /// for "RestoreImage".
        /// </summary>
        double progressWeightFactor = 5;
        #endregion
        public DriveRestoreJobRunner(Job job)
            : base(job)
        {
            // The callbacks are bound to this instance, so they update this runner's job status
            // and error code.
            restoreOptions = new DriveRestoreOptions
            {
                BackupArchivePath = _restoreJob.BackupArchivePath,
                RestoreName = _restoreJob.JobName,
                RetoreDataPath = _restoreJob.NbiFilePath,
                TargetPath = _restoreJob.TargetPath,
                RestoreProgressCallback = new RestoreProgressCallback(RestoreProgressCallback),
                RestoreEndCallback = new RestoreEndCallback(RestoreEndCallback),
                FileConflictCallback = new FileConflictCallback(FileConflictCallback),
                BrowseRestoreSourceCallback = new BrowseRestoreSourceCallback(BrowseRestoreSourceCallback),
                StopRestoreCallback = new StopRestoreCallback(StopRestoreCallback)
            };



            // With no drive selected, the drive letter is empty and both sector values are zero.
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

            // Maps the UI conflict option to the engine value; see Convert.
            restoreOptions.ConflictProcess = Convert(_restoreJob.RestoreOption.ConflictOpt);
            // The password is copied only when the job marks one as needed; otherwise the options
            // keep their own default.
            if ( _restoreJob.RestoreOption.IsNeedPassword == true)
            {
                restoreOptions.Password = _restoreJob.RestoreOption.Password;
            }
        }

        protected override bool JobRunning_Init()
        {
            // The root-drive check runs only when no target path is set; with an explicit target,
            // Init always succeeds.
            if ( string.IsNullOrEmpty(_restoreJob.TargetPath) )
            {
                IList<string> itemDrivers = GetAllRootDriver();
                String targetNotAvaliableInfo = string.Empty;
                if ( !IsAllTargetAccessible(itemDrivers, out targetNotAvaliableInfo) )
                {
                    // The two error parameters carry the text about the unavailable target and the
                    // job name, for building the error message.
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;

                    _errorParameter1 = targetNotAvaliableInfo;
                    _errorParameter2 = _job.JobName;

                    return false;
                }
            }
            return true;
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // The active transfer is stopped only if the base stop succeeded, and its result
            // becomes the returned result.
            bool result = base.Stop(isStopForOtherJob);
            if ( result && _transferFrom != null )
            {
                result =_transferFrom.Stop();
            }
            return result;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("DriveRestoreJobRunner start");
            if ( isTransferring == true )
            {
                return false;
            }
            IList<TransferItem> items = GetAllDriveTransferItems();

            // TotalCount comes from the transfer item list, while the sizes come from the job's
            // selected file list.
            _job.JobStatus.TotalCount = items.Count();
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _restoreJob.SelectedFileList.Sum(item => item.FileSize);

            _transferFrom = new TransferFromDrive(items, restoreOptions);

            // If Start fails, the transfer's error info is kept as extension info and converted
            // into the job error code.
            isTransferring = _transferFrom.Start();
            if ( isTransferring != true )
            {
                //'Backup Transfer start failed.
                TransferFromDrive transferStart = _transferFrom as TransferFromDrive;
                _extensionErrorInfo = transferStart.ErrorInfo;

                var errorCode = ExtensionErrorCodeConverter.Convert(transferStart.ErrorInfo);
                _jobRunningErrorCode = errorCode;
                _logger.Error("_transferFrom.Start() Faild, Don't know why!");
                return false;
            }
            // Blocks this thread until RestoreEndCallback signals, so the method returns only
            // after the engine reports the end.
            waitBackupEvent.WaitOne();
            // Dispose first, then clear the field, so a later Stop finds no transfer and skips
            // _transferFrom.Stop.
            _transferFrom.Dispose();
            _transferFrom = null;

            return true;
        }

        private IList<TransferItem> GetAllDriveTransferItems()
        {
            IList<TransferItem> transferItem = new List<TransferItem>();

            return transferItem;
        }

        private ConflictProcess Convert(ConflictOption option)
        {
            // ConflictOption.DonnotReplace, and any value not listed, map to CP_DoNotReplace.
            ConflictProcess conflictProcess = ConflictProcess.CP_DoNotReplace;
            switch ( option )
            {
                case ConflictOption.DonnotReplace:
                default:
                    conflictProcess = ConflictProcess.CP_DoNotReplace;
                    break;
                case ConflictOption.ReplaceAlways:
                    conflictProcess = ConflictProcess.CP_AlwaysReplace;
                    break;
                case ConflictOption.ReplaceOld:
                    conflictProcess = ConflictProcess.CP_ReplaceOld;
                    break;
                case ConflictOption.Rename:
                    conflictProcess = ConflictProcess.CP_RenameKeepBoth;
                    break;
                case ConflictOption.AskMe:
                    conflictProcess = ConflictProcess.CP_AskMe;
                    break;
            }
            return conflictProcess;
        }
        #region Callback
        private void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, string currentFile, int lNBErrorCode)
        {
            NB_ERROR_CODE NBErrorCode = (NB_ERROR_CODE)lNBErrorCode;
            _logger.DebugFormat("RestoreProgressCallback,ProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}", availInfo, progressOrState, remainingTimeOrFileSize, currentFile, NBErrorCode);
            switch ( availInfo )
            {
                case ProgressAvailableInfo.PAI_None:
                    if ( !string.IsNullOrEmpty(currentFile) )
                    {
                        // Keys.Contains matches case-sensitively, so the case-insensitive
                        // FirstOrDefault after it always finds the same entry.
                        if ( stepWeightingFactorDictionary.Keys.Contains(currentFile) )
                        {
                            KeyValuePair<string, int> defKVP = stepWeightingFactorDictionary.FirstOrDefault(item => string.Compare(item.Key, currentFile, true) == 0);

                            // Only the two prepare steps add their weight straight away; the list
                            // and image steps gain weight through later progress reports.
                            switch ( currentFile )
                            {
                                case "Prepare start":
                                case "Prepare end":
                                    _job.JobStatus.Progress += defKVP.Value;
                                    break;

                                default:
                                    break;
                            }

                            // Worked trace: "Prepare start" sets Progress to 5, "Prepare end" to
                            // 40. "CreateFilesListThread" then fixes the base at 40 with a factor
                            // of 0.30, so a report of 50 gives 40 + 15 = 55 and 100 gives 70.
                            // "RestoreImage" then runs from 70 to 100.
                            progressWeightFactor = (double)defKVP.Value / 100;

                            stepProgressValue = _job.JobStatus.Progress;
                        }

                        // Unknown step names still replace currentStep, which stops the percentage
                        // scaling below until a known list or image step arrives.
                        currentStep = currentFile;
                    }

                    break;
                case ProgressAvailableInfo.PAI_File:
                    // CurrentItem is filled on the first file report, and after that only when the
                    // reported size is positive.
                    if ( string.IsNullOrEmpty(_job.JobStatus.CurrentItem) )
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }
                    if ( remainingTimeOrFileSize > 0 )
                    {
                        _job.JobStatus.CurrentItem = currentFile;
                    }
                    // A state of 1 counts the file as succeeded and adds its size; otherwise the
                    // file is recorded as failed only if the engine error code is not EC_SUCCESS.
                    if ( progressOrState == 1 )
                    {
                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += remainingTimeOrFileSize;
                    }
                    else if ( NBErrorCode != NB_ERROR_CODE.EC_SUCCESS )
                    {
                        FailedFile failedFile = new FailedFile { FilePath = currentFile, ErrorCode = NBErrorCodeConverter.Convert(NBErrorCode) };
                        _failedFileList.Add(failedFile);
                    }
                    break;
                case ProgressAvailableInfo.PAI_Progress:
                    // The update is skipped when the reported value equals the current overall
                    // progress.
                    if ( progressOrState != _job.JobStatus.Progress )
                    {
                        // A report of 100 or more moves progress to the step's base plus its full
                        // weight, whatever the current step is.
                        if ( progressOrState >= 100 )
                        {
                            _job.JobStatus.Progress = stepProgressValue + (int)(100 * progressWeightFactor);
                        }
                        else if ( progressOrState > 0 )
                        {
                            // Partial percentages are scaled only for the list and image steps;
                            // during the prepare steps they leave the overall progress unchanged.
                            if ( string.Compare(currentStep, "RestoreImage", true) == 0 || string.Compare(currentStep, "CreateFilesListThread", true) == 0
                                )
                            {
                                int newProgressValue = (int)(progressOrState * progressWeightFactor);
                                _job.JobStatus.Progress = stepProgressValue + newProgressValue;
                            }
                        }
                    }

                    // RemainingTime is updated on every progress report, even when progress does
                    // not change.
                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                // Same weighting as PAI_Progress, and CurrentItem is also replaced on every
                // report.
                case ProgressAvailableInfo.PAI_Both:
                    _job.JobStatus.CurrentItem = currentFile;
                    if ( progressOrState != _job.JobStatus.Progress )
                    {
                        if ( progressOrState > 100 )
                        {
                            _job.JobStatus.Progress = stepProgressValue + (int)(100 * progressWeightFactor);
                        }
                        else if ( progressOrState > 0 )
                        {
                            if ( string.Compare(currentStep, "RestoreImage", true) == 0 || string.Compare(currentStep, "CreateFilesListThread", true) == 0
                                )
                            {
                                int newProgressValue = (int)(progressOrState * progressWeightFactor);
                                _job.JobStatus.Progress = stepProgressValue + newProgressValue;
                            }
                        }
                    }

                    _job.JobStatus.RemainingTime = remainingTimeOrFileSize;
                    break;
                default:
                    break;
            }
        }

        private void RestoreEndCallback(int result)
        {
            // Forces progress to 100 on completion, whatever the engine result.
            if ( _job != null && _job.JobStatus != null )
            {
                _job.JobStatus.Progress = 100;
            }
            NB_ERROR_CODE NBErrorCode = (NB_ERROR_CODE)result;
            _logger.DebugFormat("RestoreEndCallback:RestoreResult", result);
            // The engine's result becomes the job error code, replacing any value set earlier,
            // such as UserAbort from StopRestoreCallback.
            _jobRunningErrorCode = NBErrorCodeConverter.Convert(NBErrorCode);
            // Releases the wait in JobRunning_Transfer.
            waitBackupEvent.Set();
        }

        /** Event for telling that have transfer file conflict.
        \return The FileConflictAction
        \param fileConflict FileConflict object
        */
        private FileConflictAction FileConflictCallback(FileConflict fileConflict)
        {
            // The dialog handler must fill SelectedAction before OnShowDialog returns, because the
            // value is read right after the call.
            ConflictActionUtility conflictActionStruct = new ConflictActionUtility();
            conflictActionStruct.Conflict = fileConflict;
            ShowDialogEventArgs eventArgs = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, conflictActionStruct);
            _evtDispatcher.OnShowDialog(this, eventArgs);
            return (dynamic)(eventArgs.ActionUtility).SelectedAction;
        }

        /// <param name="type">RestoreSourceType</param>
        /// <param name="sourceName">BU_NAME,BU_NAME_ARCHIVE_FILE_PATH,DRIVE,BU_NAME_TIME</param>
        /// <param name="drive">drive number</param>
        private IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, string sourceName, string drive)
        {
            _logger.DebugFormat("BrowseRestoreSourceCallback, type:{0} sourceName:{1}, drive:{2}", type, sourceName, drive);
            ODDRestoreActionUtility conflictActionStruct = new ODDRestoreActionUtility
            {
                SourceType = type,
                SourceName = sourceName,
                Drive = drive,
            };
            ShowDialogEventArgs eventArgs = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.Restore_ODD_Browse, conflictActionStruct);
            _evtDispatcher.OnShowDialog(this, eventArgs);
            // A non-empty selected path is returned to the engine as a BSTR, which is not freed
            // here; an empty or null path returns IntPtr.Zero.
            if ( !string.IsNullOrEmpty(eventArgs.ActionUtility.SelectedPath) )
            {
                return Marshal.StringToBSTR(eventArgs.ActionUtility.SelectedPath);
            }

            return IntPtr.Zero;
        }

        private bool StopRestoreCallback()
        {
            _logger.Debug("StopRestoreCallback");
            // UserAbort is recorded only if no other error code was already set; the callback
            // always returns true.
            if ( _jobRunningErrorCode == default(ErrorCode) )
            {
                _jobRunningErrorCode = ErrorCode.UserAbort;
            }
            return true;
        }
        #endregion
    }
}
