/*
 * Runs a backup to optical disc through a native burning module. Init loads the module, checks the
 * target and fills BackupOptions with this runner's callbacks. GetFiles collects the indexed
 * files. Transfer turns those files into transfer items, starts TransferToODD and blocks on a
 * ManualResetEvent until the native finished callback sets it. The progress, step, burning and
 * dialog callbacks update JobStatus or forward to the event dispatcher. After a clean run, the
 * history database is rebuilt from the indexed files, leaving out any that failed.
 */
using NorveTor.Database;
using NorveTor.Event;
using NorveTor.Indexing;
using NorveTor.Native;
using NorveTor.Transfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using System.Diagnostics;
using NorveTor.Error;

namespace NorveTor.Runner
{
    class ODDBackupJobRunner : BackupJobRunner
    {
        private BackupOptions backupOptions;
        /// <summary>
        /// Filled in JobRunning_GetFiles and read both when building transfer items and when
        /// rebuilding the history database.
        /// </summary>
        protected List<IndexingFile> _indexingFiles;
        private string[] sourceFolders = null;
        /// <summary>
        /// Set to true only after TransferToODD.Start succeeds and cleared once the finished
        /// callback has released the wait; Stop and a second Transfer call check it.
        /// </summary>
        private bool isTransferring = false;
        /// <summary>
        /// Set by OnBackupFinished, then waited on and reset in JobRunning_Transfer so the next run
        /// starts unsignalled.
        /// </summary>
        private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);

        public ODDBackupJobRunner(Models.BackupJob job)
            : base(job)
        {
        }

        /// <summary>
        /// The native module is loaded before base initialisation; if loading fails, false is
        /// returned without setting _jobRunningErrorCode.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            if (!ODDBackupNativeManager.Singleton.Initialize())
            {
                _logger.Error("Can not load ODD Backup Module");
                return false;
            }
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }
            //check target drive
            if (!Models.BackupJob.IsTargetAccessible(_bkJob))
            {
                // An inaccessible target is reported with its own error code, unlike the other
                // failures here, which only log.
                _jobRunningErrorCode = ErrorCode.TargetNotExist;
                return false;
            }
            // Fill in backup options
            backupOptions = new BackupOptions
            {
                TargetDrive = this.GetDriveLetterFromPath(_bkJob.TargetPath),
                BackupName = _bkJob.JobName,
                BackupId = this._backupGUID.ToString(),
                JobId = this._bkJob.JobID,
                CompressLevel = this.GetCompressLevel(_bkJob.Option.CompressLevel),
                Password = _bkJob.Option.Password,
                ProgressCallback = this.OnBackupProgress,
                BackupStepCallback = this.OnBackupStepCallback,
                BurningProgressCallback = this.OnBurningProgress,
                ShowDialogCallback = this.OnShowDialog,
                BackupFinishedCallback = this.OnBackupFinished
            };
            // Only the source paths are kept; they go to TransferToODD alongside the file items.
            sourceFolders = (from bs in _bkJob.SourceList
                             select bs.SourcePath).ToArray<string>();

            // GetDriveLetterFromPath returns the default char when the target root has no leading
            // letter and is not the '/' root, such as a UNC path; that target cannot be burned to.
            if (backupOptions.TargetDrive == default(char))
            {
                _logger.Error("Target drive is not correct");
                return false;
            }
            return true;
        }

        protected override bool JobRunning_GetFiles()
        {
            // True is returned whether or not the base step succeeds; the ODD file list is fetched
            // only when it does.
            if (base.JobRunning_GetFiles())
            {
                _logger.Debug("ODD _indexingService.GetFiles. Start");
                // _isCancelled is passed by reference so the indexing service can see a
                // cancellation that happens while it runs.
                _indexingFiles = _indexingService.GetFiles(_indexingTask, ref _isCancelled, false);
                if (_indexingFiles != null)
                {
                    _logger.DebugFormat("ODD _indexingService.GetFiles.FileCount={0} End", _indexingFiles.Count);
                }
                _logger.Debug("ODD GetIndexFiles. End");
            }
            return true;
        }

        protected override bool JobRunning_Compare()
        {
            return base.JobRunning_Compare();
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            var result = base.Stop(isStopForOtherJob);
            // The burn is stopped only when the base stop succeeded and a transfer is under way;
            // the final result is then the transfer's own stop result.
            if (isTransferring && result)
            {
                result = _transferTo.Stop();
            }
            return result;
        }

        #region ODD Backup Callbacks
        private void OnBackupProgress(BkProgressAvailableInfo availInfo, Int32 progressOrState, Int64 remainingTimeOrFileSize, String currentFile, Int32 lNBErrorCode)
        {
            NBEngineLib.NB_ERROR_CODE nbErrorCode = (NBEngineLib.NB_ERROR_CODE)lNBErrorCode;
            _logger.DebugFormat("OnBackupProgress,BkProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}", availInfo, progressOrState, remainingTimeOrFileSize, currentFile, nbErrorCode);

            switch (availInfo)
            {
                case BkProgressAvailableInfo.BkPAI_File:
                    // A file report with state 0 and a non-success code goes into _failedFileList,
                    // which IsFailedFile later uses to keep that file out of the history database.
                    if (progressOrState == 0 && nbErrorCode != NBEngineLib.NB_ERROR_CODE.EC_SUCCESS)
                    {
                        Error.FailedFile failedFile = new Error.FailedFile();
                        failedFile.FilePath = currentFile;
                        failedFile.ErrorCode = NBErrorCodeConverter.Convert(nbErrorCode);
                        _failedFileList.Add(failedFile);
                    }
                    break;
                case BkProgressAvailableInfo.BkPAI_Progress:
                    {
                        // Step data
                        this._job.JobStatus.RemainingTime = 0;
                        // The remaining size is scaled from the reported percentage before
                        // clamping; for example, TotalSize 1000 with progress 40 gives 1000 * 60 /
                        // 100 = 600.
                        this._job.JobStatus.RemainingSize = _job.JobStatus.TotalSize * (100 - progressOrState) / 100;

                        if (progressOrState > 100)
                        {
                            progressOrState = 100;
                        }
                        // Progress only moves forward, so a report of 30 after 40 leaves 40 in
                        // place.
                        if (this._job.JobStatus.Progress < progressOrState)
                        {
                            _job.JobStatus.Progress = progressOrState;
                        }
                    }
                    break;
                // Both is handled exactly like Progress.
                case BkProgressAvailableInfo.BkPAI_Both:
                    {
                        // Step data
                        this._job.JobStatus.RemainingTime = 0;
                        this._job.JobStatus.RemainingSize = _job.JobStatus.TotalSize * (100 - progressOrState) / 100;

                        if (progressOrState > 100)
                        {
                            progressOrState = 100;
                        }
                        if (this._job.JobStatus.Progress < progressOrState)
                        {
                            _job.JobStatus.Progress = progressOrState;
                        }
                    }
                    break;
                case BkProgressAvailableInfo.BkPAI_None:
                    break;
            }
        }

        private void OnBackupStepCallback(ODDBackupStep step)
        {
            // Each native step and burning callback resets RemainingTime to 0.
            _job.JobStatus.ODDBackupStep = step;
            _job.JobStatus.RemainingTime = 0;
        }

        private void OnBurningProgress(string burningPhaseName, int nPhase)
        {
            _job.JobStatus.RemainingTime = 0;
            _job.JobStatus.BurningPhase = burningPhaseName;
            _job.JobStatus.BurningPhaseProgress = nPhase;
        }
        #endregion

        private IList<TransferItem> _allItems;

        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("ODD backup job start");
            // With no changed files, the step succeeds without starting a burn.
            if (_transferFileStore == null || _transferFileStore.TotalChangedFileCount <= 0)
            {
                _logger.Debug("No File need transfer, return true");
                return true;
            }
            // A call made while a burn is still running returns false instead of starting a second
            // one.
            if (isTransferring)
            {
                return false;
            }

            _allItems = GetAllODDTransferItems();
            _job.JobStatus.TotalCount = _allItems.Count;
            _job.JobStatus.FinishedCount = 0;
            // TotalSize is the sum of all item sizes, and RemainingSize starts equal to it before
            // any progress arrives.
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _allItems.Sum((item) =>
            {
                return item.Size;
            });

            _transferTo = new TransferToODD(_allItems, backupOptions, sourceFolders);
            // If Start fails, isTransferring stays false and the step fails without waiting.
            isTransferring = _transferTo.Start();
            if (!isTransferring)
            {
                return false;
            }

            // Blocks with no timeout until OnBackupFinished sets the event; Reset then clears it
            // for the next run.
            waitBackupEvent.WaitOne();
            waitBackupEvent.Reset();

            isTransferring = false;

            // Runs only after the finished callback, so the transfer object is released once the
            // native burn has reported its result.
            _transferTo.Dispose();
            _transferTo = null;
            _allItems.Clear();

            return true;
        }

        protected override bool CanAutoResume()
        {
            // An optical backup is never resumed automatically.
            return false;
        }

        protected override void JobRunning_AfterSuccessfulRunning(System.DateTime dtLastRunTime)
        {
            // The history is rebuilt only for a run that was not cancelled and still holds
            // ErrorOK, which OnBackupFinished may already have changed.
            if (!_isCancelled && _jobRunningErrorCode == ErrorCode.ErrorOK)
            {
                DateTime startUpadateDb = DateTime.Now;
                _logger.Debug("ODD UpdateHistoryDatabase Start");
                int count = 0;
                IList<BackupDbFile> files = new List<BackupDbFile>();
                try
                {
                    // The database is emptied first, so afterwards it lists only the files from
                    // this burn. Files are inserted in batches of MAX_CACHED_DATABASE_COUNT, and
                    // the remainder is inserted after the loop. Were the limit 1000 with 2500 good
                    // files, the inserts would be 1000, 1000, then 500. An exception is logged and
                    // swallowed, leaving the job result unchanged.
                    _database.CleanAll();
                    foreach (var item in this._indexingFiles)
                    {
                        // Failed files are skipped and do not count toward the batch size.
                        if (!IsFailedFile(item.FullName))
                        {
                            BackupDbFile file = FromLocalFileInfo(item);
                            files.Add(file);
                            file.LocalFileState = LocalFileState.Backedup;
                            count++;
                            if (count >= MAX_CACHED_DATABASE_COUNT)
                            {
                                if (files.Count > 0)
                                {
                                    _database.InsertFiles(files);
                                    files.Clear();
                                }
                                count = 0;
                            }
                        }
                    }
                    if (count != 0)
                    {
                        if (files.Count > 0)
                        {
                            _database.InsertFiles(files);
                            files.Clear();
                        }
                        count = 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("JobRunning_AfterSuccessfulRunning", ex);
                }
                _logger.DebugFormat("ODD UpdateHistoryDatabase End, Time={0}", DateTime.Now - startUpadateDb);
            }
        }

        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            base.JobRunning_End(dtLastRunTime);
            // JobRunning_End releases the transfer list after the base cleanup.
            _allItems = null;
        }

        private IList<TransferItem> GetAllODDTransferItems()
        {
            var result = new List<TransferItem>();
            lock (this)
            {
                foreach (IndexingFile item in _indexingFiles)
                {
                    TransferItem transferItem = new TransferItem
                    {
                        PathFrom = item.FullName,
                        CloudId = null,
                        Name = Path.GetFileName(item.FullName),
                        Size = item.Length,
                        IsDir = false,
                        ItemModifyTime = item.ModificationTime,
                        ItemCreationTime = item.CreationTime
                    };
                    result.Add(transferItem);
                    // Cancellation is checked after each add, so a cancelled job returns a partial
                    // list that includes the item just added.
                    if (_isCancelled)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        #region ODD Backup Helper Logic
        /// <summary>
        /// Copies each non-null message into a new ShowDialogMessages before it is handed to the
        /// dispatcher; null messages stay unset in the copy.
        /// </summary>
        private ShowDialogMessages CopyMessages(ShowDialogMessages messages)
        {
            ShowDialogMessages res = new ShowDialogMessages();
            if (messages.Message1 != null)
            {
                res.Message1 = Convert.ToString(messages.Message1.Clone());
            }
            if (messages.Message2 != null)
            {
                res.Message2 = Convert.ToString(messages.Message2.Clone());
            }
            if (messages.Message3 != null)
            {
                res.Message3 = Convert.ToString(messages.Message3.Clone());
            }
            if (messages.Message4 != null)
            {
                res.Message4 = Convert.ToString(messages.Message4.Clone());
            }
            if (messages.Message5 != null)
            {
                res.Message5 = Convert.ToString(messages.Message5.Clone());
            }
            if (messages.Message6 != null)
            {
                res.Message6 = Convert.ToString(messages.Message6.Clone());
            }
            if (messages.Message7 != null)
            {
                res.Message7 = Convert.ToString(messages.Message7.Clone());
            }
            if (messages.Message8 != null)
            {
                res.Message8 = Convert.ToString(messages.Message8.Clone());
            }
            return res;
        }
        /// <summary>
        /// Bundles the disc number, the copied messages and the job into an action, raises a
        /// Backup_ODD dialog event, and returns the dispatcher's answer to the native module.
        /// </summary>
        private ShowDialogResult OnShowDialog(int discNo, ShowDialogStatus status, ShowDialogMessages messages)
        {
            ODDBackupActionUtility action = new ODDBackupActionUtility();

            var copiedMessages = this.CopyMessages(messages);
            action.Messages = copiedMessages;
            action.ODDInsertDicsNo = discNo;
            action.ODDJob = this.Job as Models.BackupJob;

            var args = new ShowDialogEventArgs(ActionType.Backup_ODD, status, action);

            return this._evtDispatcher.OnShowDialog(this, args);
        }

        /// <summary>
        /// The burn result is checked first; only when it maps to ErrorOK does the engine code
        /// decide the outcome. A partial completion records the job name as the error parameter.
        /// Succeeded counts are all or nothing: the full totals when both codes are clean,
        /// otherwise zero. Setting the event last releases the thread waiting in
        /// JobRunning_Transfer after the status is updated.
        /// </summary>
        private void OnBackupFinished(int lNBErrorCode, EllemexBurnResult ellemexBurnResult)
        {
            NBEngineLib.NB_ERROR_CODE nbErrorCode = (NBEngineLib.NB_ERROR_CODE)lNBErrorCode;
            this._logger.Debug(string.Format("ODD backup finished {0}, {1}", nbErrorCode, ellemexBurnResult));
            this._jobRunningErrorCode = Covert2ErrorCode(ellemexBurnResult);
            if (this._jobRunningErrorCode == ErrorCode.ErrorOK)
            {
                this._jobRunningErrorCode = NBErrorCodeConverter.Convert(nbErrorCode);
                if (_jobRunningErrorCode == ErrorCode.ErrorPartiallyCompleted)
                {
                    _errorParameter1 = _job.JobName;
                }
            }

            if (nbErrorCode == NBEngineLib.NB_ERROR_CODE.EC_SUCCESS && _jobRunningErrorCode == ErrorCode.ErrorOK)
            {
                _job.JobStatus.SucceededCount = _job.JobStatus.TotalCount;
                _job.JobStatus.SucceededSize = _job.JobStatus.TotalSize;
            }
            else
            {
                _job.JobStatus.SucceededCount = 0;
                _job.JobStatus.SucceededSize = 0;
            }

            waitBackupEvent.Set();
        }

        private ErrorCode Covert2ErrorCode(EllemexBurnResult ellemexBurnResult)
        {
            // Any burn result not listed below keeps the initial ErrorOK.
            ErrorCode code = ErrorCode.ErrorOK;
            switch (ellemexBurnResult)
            {
                case EllemexBurnResult.NBR_BURN_OK:
                    code = ErrorCode.ErrorOK;
                    break;
                case EllemexBurnResult.NBR_BURN_UNKNOWN_CD_FORMAT:
                    code = ErrorCode.BurnErrorUnknownCDFormat;
                    break;
                case EllemexBurnResult.NBR_BURN_INVALID_DRIVE:
                    code = ErrorCode.BurnErrorInvalidDrive;
                    break;
                case EllemexBurnResult.NBR_BURN_FAILED:
                    code = ErrorCode.BurnErrorFailed;
                    break;
                case EllemexBurnResult.NBR_BURN_FUNCTION_NOT_ALLOWED:
                    code = ErrorCode.BurnErrorFunctionNotAllowed;
                    break;
                case EllemexBurnResult.NBR_BURN_DRIVE_NOT_ALLOWED:
                    code = ErrorCode.BurnErrorDriveNotAllowed;
                    break;
                case EllemexBurnResult.NBR_BURN_USER_ABORT:
                    code = ErrorCode.UserAbort;
                    break;
                case EllemexBurnResult.NBR_BURN_BAD_MESSAGE_FILE:
                    code = ErrorCode.BurnErrorBadMessageFile;
                    break;
                case EllemexBurnResult.NBR_BURN_UNSUPPORTED_MILLENIADISC:
                    code = ErrorCode.BurnErrorUnsupportedMilleniaDisc;
                    break;
            }
            return code;
        }

        /// <summary>
        /// For "D:\backup" the root is "D:\" and 'D' is returned. A root made of just the directory
        /// separator returns that separator. An empty root, as with a relative path, or a root like
        /// a UNC share that starts with neither gives default(char), which Init rejects.
        /// </summary>
        private char GetDriveLetterFromPath(string path)
        {
            string str = Path.GetPathRoot(path);
            if ((str.Any()) && (char.IsLetter(str[0]) || str == Path.DirectorySeparatorChar.ToString()))
            {
                return str[0];
            }
            return default(char);
        }

        private CompressionLevel GetCompressLevel(Models.CompressLevel level)
        {
            // Low, Normal and High map to their native levels, while CopyFiles, None and any other
            // value fall to CL_None.
            CompressionLevel res = CompressionLevel.CL_None;

            switch (level)
            {
                case Models.CompressLevel.Low:
                    res = CompressionLevel.CL_Low;
                    break;
                case Models.CompressLevel.Normal:
                    res = CompressionLevel.CL_Normal;
                    break;
                case Models.CompressLevel.High:
                    res = CompressionLevel.CL_Hight;
                    break;
                case Models.CompressLevel.CopyFiles:
                // none represent copy files 
                case Models.CompressLevel.None:
                default:
                    break;
            }

            return res;
        }
        #endregion
    }
}
