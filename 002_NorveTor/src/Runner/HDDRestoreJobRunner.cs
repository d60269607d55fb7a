/*
 * Restores files from a hard-drive backup. Init checks that the needed drives and the backup
 * location can be reached. The transfer step fills an HDDRestoreInitInfo, copies the selected
 * paths into unmanaged memory and starts a TransferFromHDD, then blocks. The transfer's callbacks
 * update the job status counters, speed, remaining size and failed-file list, and they route
 * conflicts to a dialog. JobRunning_Init must run before JobRunning_Transfer because it creates
 * _allItems, and the transfer step returns only after OnTransferEnd sets _transferEvent.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Utilities;
using Utilities.Common;

namespace NorveTor.Runner
{
    /// <summary>
    /// Works through state inherited from the base runner: _restoreJob, _transferFrom,
    /// _failedFileList, _jobRunningErrorCode, _evtDispatcher and _logger.
    /// </summary>
    class HDDRestoreJobRunner : RestoreJobRunner
    {
        /// <summary>
        /// Created unsignaled in JobRunning_Transfer and set in OnTransferEnd; this is how the
        /// blocking transfer step learns that the callbacks have finished.
        /// </summary>
        ManualResetEvent _transferEvent;
        IList<TransferItem> _allItems;
        IList<TransferItem> _transferredItems;
        IList<TransferItem> _transferFailedItems;
        HDDRestoreInitInfo _restoreInitInfo;
        /// <summary>
        /// Shared by the callbacks. It starts in OnTransferStart, gets each item's size in
        /// OnItemTransferEnd and stops in OnTransferEnd.
        /// </summary>
        SpeedCalculator _speedCalc = new SpeedCalculator(102400);

        private IList<string> _nbaList = new List<string>();

        public HDDRestoreJobRunner(Job job)
            : base(job)
        {


        }

        #region BaseJobRunner abstract method
        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            // An empty TargetPath means files go back to their original locations, so every root
            // drive from GetAllRootDriver must be reachable. On failure the reported drive name
            // and the job name become the error parameters.
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                var sourceList = GetAllRootDriver();

                string driveName;
                if (!IsAllTargetAccessible(sourceList, out driveName))
                {
                    _jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;
                    _errorParameter1 = driveName;
                    _errorParameter2 = _job.JobName;

                    return false;
                }
            }
            // Checked only when a backup target is set. A network-storage job reports
            // RestoreNasCannotReach and any other job reports TargetNotExist, with no error
            // parameters.
            if (!string.IsNullOrEmpty(_restoreJob.BackupTarget))
            {
                IList<string> backupTargetList = new List<string>();
                backupTargetList.Add(_restoreJob.BackupTarget);

                string driveName;
                if (!IsAllTargetAccessible(backupTargetList, out driveName))
                {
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

            // TransferFromHDD receives this list in JobRunning_Transfer, so init has to run first.
            _allItems = new List<TransferItem>();

            return true;
        }

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("JobRunning_Transfer Start");
            List<IntPtr> ptrList = new List<IntPtr>();
            _transferEvent = new ManualResetEvent(false);
            _restoreInitInfo = new HDDRestoreInitInfo();
            // Encryption defaults to none and switches to AES only for an archive with a non-empty
            // password. A non-archive restore always passes an empty password.
            _restoreInitInfo.cryptAlgoType = HDDRestoreCryptAlgoType.HDDRestoreCryptAlgoType_NONE;
            _restoreInitInfo.IsArchive = _restoreJob.RestoreOption.IsArchive;

            _restoreInitInfo.szJobID = _restoreJob.JobID;
            _restoreInitInfo.szJobName = _restoreJob.JobName;

            _restoreInitInfo.compressionLevel = (ushort)_restoreJob.RestoreOption.CompressLevel;

            _restoreInitInfo.szAppDataPath = FolderDefine.UserDataFolder;
            if (_restoreInitInfo.IsArchive)
            {
                _restoreInitInfo.szPassword = _restoreJob.RestoreOption.Password;
                if (!string.IsNullOrEmpty(_restoreInitInfo.szPassword))
                {
                    _restoreInitInfo.cryptAlgoType = HDDRestoreCryptAlgoType.HDDRestoreCryptAlgoType_AES;
                }
            }
            else
            {
                _restoreInitInfo.szPassword = string.Empty;
            }

            // When no target path is given, only the original-path flag is set and szRestoreFolder
            // stays unassigned.
            if (string.IsNullOrEmpty(_restoreJob.TargetPath))
            {
                _restoreInitInfo.shouldRestoreToOriginalPath = true;
            }
            else
            {
                _restoreInitInfo.szRestoreFolder = _restoreJob.TargetPath;
            }
            _restoreInitInfo.conflictDecision = this.ConvertConflictOption(_restoreJob.RestoreOption.ConflictOpt);


            _restoreInitInfo.szNbiFilePath = _restoreJob.NbiFilePath;
            _restoreInitInfo.szNbixFilePath = _restoreJob.NbixFilePath;

            _restoreInitInfo.szBackupFolder = _restoreJob.BackupTarget;
            _restoreInitInfo.selectedPaths.lCount = _restoreJob.SelectedFileList.Count;

            // Builds a native array of string pointers. iSize is the pointer size, for example 8
            // bytes in a 64-bit process, so three selected files give a 24-byte array whose slots
            // each point to a UTF-16 copy of one path. ptrList records every block so all of them
            // can be freed together.
            int iSize = Marshal.SizeOf(IntPtr.Zero);
            IntPtr pArray = Marshal.AllocHGlobal(iSize * _restoreJob.SelectedFileList.Count);
            IntPtr p = pArray;
            ptrList.Add(pArray);
            for (int i = 0; i < _restoreJob.SelectedFileList.Count; ++i)
            {
                string sPath = _restoreJob.SelectedFileList[i].FilePath ;
                // Drops one trailing backslash, so "C:\Data\" is passed as "C:\Data" and a bare
                // root such as "C:\" becomes "C:".
                if (sPath.EndsWith("\\"))
                {
                    sPath = sPath.Substring(0, sPath.Length - 1);
                }
                IntPtr pBuffer = Marshal.StringToHGlobalUni(sPath);
                ptrList.Add(pBuffer);
                Marshal.WriteIntPtr(p, pBuffer);
                p = p + iSize;

            }
            _restoreInitInfo.selectedPaths.pathList = pArray;

            _transferFrom = new TransferFromHDD(_restoreInitInfo, _allItems, this, _logger);

            _transferredItems = new List<TransferItem>();
            _transferFailedItems = new List<TransferItem>();

            // Counters start at zero here. OnTransferStart(int, long) fills in the real totals
            // once the transfer reports them.
            _job.JobStatus.TotalCount = 0;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = 0;
            _job.JobStatus.RemainingTime = 0;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

            // The unmanaged path list is freed as soon as Start returns, whether it succeeded or
            // not. After this point the native side can no longer use selectedPaths.pathList.
            bool bStart = _transferFrom.Start();
            foreach (IntPtr p1 in ptrList)
            {
                Marshal.FreeHGlobal(p1);
            }
            ptrList.Clear();

            // If Start fails, the transfer object is disposed and cleared and the step reports
            // UnknownError without waiting on the event.
            if (!bStart)
            {
                _transferEvent.Reset();
                _transferFrom.Dispose();
                _transferFrom = null;
                _jobRunningErrorCode = ErrorCode.UnknownError;
                return false;
            }

            _transferEvent.WaitOne(); //transfer results will set event on "CallBack_OnTransferEnd"
            _transferEvent.Reset();
            // The transfer object is disposed but the field stays set until JobRunning_End clears
            // it.
            _transferFrom.Dispose();
            _logger.Debug("JobRunning_Transfer End");


            return true;
        }

        /// <summary>
        /// Stops the active transfer, if there is one, before running the base stop logic.
        /// </summary>
        public override bool Stop(bool isStopForOtherJob)
        {
            if (_transferFrom != null)
            {
                _transferFrom.Stop();
            }

            return base.Stop(isStopForOtherJob);
        }

        /// <summary>
        /// There is no compare phase for this restore, so it always succeeds.
        /// </summary>
        protected override bool JobRunning_Compare()
        {
            return true;
        }

        /// <summary>
        /// Drops the per-run references after the base end processing, so a later run starts from a
        /// fresh JobRunning_Init.
        /// </summary>
        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            base.JobRunning_End(dtLastRunTime);
            _transferFrom = null;
            _allItems = null;
            _transferredItems = null;
            _transferFailedItems = null;
        }

        #endregion

        #region TransferCallback methods
        /// <summary>
        /// This overload carries no totals. It only starts speed measurement and refreshes
        /// progress.
        /// </summary>
        public override void OnTransferStart()
        {
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();
        }

        /// <summary>
        /// Remaining time is computed from the average speed before StartCalculation restarts the
        /// measurement. With no transfer yet, that average is whatever the calculator currently
        /// holds.
        /// </summary>
        public override void OnTransferStart(int lTotalCount, long llTotalSize)
        {

            _job.JobStatus.TotalCount = lTotalCount;
            _job.JobStatus.RemainingSize = llTotalSize;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            _job.JobStatus.Progress = GetProgress();
            _speedCalc.StartCalculation();
        }

        public override void OnItemTransferStart(TransferItem item)
        {

            // Sets CurrentItem only for the first item. After that, OnItemTransferEnd overwrites
            // it with the item just finished.
            if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
            {
                _job.JobStatus.CurrentItem = item.PathFrom;
            }
        }

        public override void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            // Every ended item counts as finished whether it succeeded or failed, and its size
            // leaves the remaining total. For example, 1000 bytes remaining and a 300-byte item
            // leave 700, and the time estimate is recomputed from the average speed.
            ++_job.JobStatus.FinishedCount;
            _job.JobStatus.Progress = GetProgress();
            _speedCalc.TransferBlock(item.Size);
            _job.JobStatus.RemainingSize -= item.Size;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            _job.JobStatus.CurrentItem = item.PathFrom;

            if (result.IsSucceeded)
            {
                ++_job.JobStatus.SucceededCount;
                _job.JobStatus.SucceededSize += item.Size;
            }
            else
            {
                FailedFile failedFile = new FailedFile();
                failedFile.FilePath = item.PathFrom;

                // A missing source on a network-storage job is recorded as RestoreNasCannotReach;
                // any other failure keeps the transfer's own error code.
                if (result.ErrCode == ErrorCode.SourceNotExist && _restoreJob.JobTarget == JobTarget.LocalNetworkStorage)
                {
                    failedFile.ErrorCode = ErrorCode.RestoreNasCannotReach;
                }
                else
                {
                    failedFile.ErrorCode = result.ErrCode;
                }

                _failedFileList.Add(failedFile);
            }
        }

        /// <summary>
        /// Per-item progress is ignored; status changes only when an item starts or ends.
        /// </summary>
        public override void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {

        }

        public override void OnTransferEnd(TransferResult result)
        {
            try
            {

                if (_speedCalc != null)
                {
                    _speedCalc.EndCalculation();
                }
                // Progress is forced to 100 on every end, including failed transfers.
                _job.JobStatus.Progress = 100;

                if (result.ErrCode != ErrorCode.NoError)
                {
                    // Uses the same mapping as the per-item failures: SourceNotExist on network
                    // storage becomes RestoreNasCannotReach. NoError leaves _jobRunningErrorCode
                    // unchanged.
                    if (result.ErrCode == ErrorCode.SourceNotExist && _restoreJob.JobTarget == JobTarget.LocalNetworkStorage)
                    {
                        _jobRunningErrorCode = ErrorCode.RestoreNasCannotReach;
                    }
                    else
                    {
                        _jobRunningErrorCode = result.ErrCode;
                    }
                }
                // Set after the status and error code are written, so JobRunning_Transfer wakes up
                // to the final values.
                _transferEvent.Set();
            }
            catch (Exception ex)
            {
                _logger.Error("OnTransferEnd", ex);
            }
        }


        /// <summary>
        /// Shows the conflict dialog and returns whatever action is stored in the event args after
        /// OnShowDialog returns. The source item's time and size fill the "old" fields and the
        /// target's fill the "new" fields.
        /// </summary>
        public override FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            FileConflict conflict = new FileConflict();
            // Folder and Name are filled only when the source path is non-empty. Name gets the
            // full path, not just the file name.
            if (!string.IsNullOrEmpty(source.PathFrom))
            {
                conflict.Folder = Path.GetDirectoryName(source.PathFrom);
                conflict.Name = source.PathFrom;
            }

            conflict.NewFileModificationTime = Utility.DateTimeToFiletime(target.ItemModifyTime);
            conflict.NewFileSize = target.Size;
            conflict.OldFileModificationTime = Utility.DateTimeToFiletime(source.ItemModifyTime);
            conflict.OldFileSize = source.Size;

            ConflictActionUtility fileConflictUtility = new ConflictActionUtility();
            fileConflictUtility.Conflict = conflict;

            // The dialog is raised with action type Restore_ODD and the file-conflict event.
            ShowDialogEventArgs arg = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, fileConflictUtility);
            _evtDispatcher.OnShowDialog(this, arg);

            return arg.ActionUtility.SelectedAction;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Maps the job's conflict option to the native decision. Any unlisted value falls back to
        /// AskUser.
        /// </summary>
        private HDDRestoreConflictDecision ConvertConflictOption(ConflictOption opt)
        {
            HDDRestoreConflictDecision decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_AskUser;

            switch (opt)
            {
                case ConflictOption.DonnotReplace:
                    decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Skip;
                    break;
                case ConflictOption.ReplaceAlways:
                    decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Replace;
                    break;
                case ConflictOption.ReplaceOld:
                    decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_ReplaceOld;
                    break;
                case ConflictOption.Rename:
                    decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_Rename;
                    break;
                case ConflictOption.AskMe:
                    decison = HDDRestoreConflictDecision.HDDRestoreConflictDecision_AskUser;
                    break;
                default:
                    break;
            }

            return decison;
        }

        #endregion
    }
}
