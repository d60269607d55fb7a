/*
 * Runs one backup job whose target is a local disk or network share. Before a run it checks the
 * target, deletes a backup folder that an earlier run left unfinished, creates the target
 * directory and names a new timestamped backup folder. It then hands the changed files to a
 * TransferToHDD and blocks on a ManualResetEvent until that transfer's end callback signals it.
 * Per-item callbacks update the job status counters and speed estimates, and the end callback with
 * a null item writes the .nbix index and the .nbi job file to the temp folder. After a successful
 * run both files are copied into the target and the history database is rebuilt; a
 * "Non-Clean-Folder" job setting brackets the transfer so an interrupted folder can be removed
 * next time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NorveTor.Cloud;
using NorveTor.Database;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Indexing;
using NorveTor.JsonModel;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Utilities.Common;

using Alphaleonis.Win32.Filesystem;
using NorveTor.Core;

namespace NorveTor.Runner
{
    /// <summary>
    /// Serves both as the job runner and as the transfer callback: it passes itself to
    /// TransferToHDD, so progress, per-item results and the end signal all come back into this
    /// instance's fields.
    /// </summary>
    class HDDBackupJobRunner : BackupJobRunner, ITransferCallback
    {
        /// <summary>
        /// 50 × 2,097,152 = 104,857,600 bytes (100 MiB) that must stay free on the target on top of
        /// the changed files' total size.
        /// </summary>
        private const Int64 reserved_space = (50L * 2097152L); // 100.0M
        /// <summary>
        /// Used both as the read batch size from the transfer file store and as the flush threshold
        /// for history database inserts.
        /// </summary>
        private const int BATCH_INSERT_COUNT = 1000;

        /// <summary>
        /// Data entries for the new .nbix descriptor: the names read from the previous backup's
        /// .nbix, followed by this run's folder name or .nba name.
        /// </summary>
        private IList<String> _nbaList = new List<String>();
        /// <summary>
        /// Created unsignalled for each transfer; only OnTransferEnd sets it, which releases the
        /// thread waiting in JobRunning_Transfer.
        /// </summary>
        private ManualResetEvent _transferEvent;
        private IList<TransferItem> _transferFailedItems;
        /// <summary>
        /// Started in OnTransferStart, fed each finished item's size, and ended in OnTransferEnd;
        /// it supplies RemainingTime and CurrentSpeed.
        /// </summary>
        private SpeedCalculator _speedCalc = new SpeedCalculator(10 * 1024 * 1024);

        /// <summary>
        /// Temp-folder paths of the job file and the index. The .nbi path is assigned only when the
        /// job file exists, and the copy into the target after a successful run is skipped while
        /// either path is empty.
        /// </summary>
        private String _nbiTmpFilePath;
        private String _nbixTmpFilePath;

        /// <summary>
        /// _lastBackupFile describes this run's backup, and _previousLastBackupFile the one the job
        /// referred to before. The job's LastBackupFile is switched between them as index writing
        /// and copying succeed or fail.
        /// </summary>
        private LastBackupFile _lastBackupFile;
        private LastBackupFile _previousLastBackupFile;
        private HDDBACKUPINITINFO _backupInitInfo;

        private IJsonFileStore _jsFileStore;
        /// <summary>
        /// Target path joined with this run's timestamped folder name; stored as the
        /// "Non-Clean-Folder" setting while the transfer runs.
        /// </summary>
        private String _currentBackupDestinationFolder = String.Empty;

        public HDDBackupJobRunner(BackupJob job) : base(job) { }

        // virtually public functions
        public override bool Init(EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            // A failed base initialisation stops here, before any event handler is registered.
            if (false == base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }

            if (_database != null)
            {
                _database.PragmaSyncMode = PragmaSynchronousMode.Off;
            }

            // Both handlers are removed again in Uninit. The network handler stops a running
            // transfer when a network-storage target goes offline.
            _evtDispatcher.addEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.addEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            return true;
        }

        /// <summary>
        /// Prepares per-run state in a fixed order: target access, battery, removal of a leftover
        /// folder, target directory creation, then the init info and the LastBackupFile for this
        /// run. Every failure path after the base call sets _jobRunningErrorCode before returning
        /// false.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            if (false == base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            // Cleared first so that a run failing early does not carry the previous run's folder
            // into the non-clean marker.
            _currentBackupDestinationFolder = string.Empty;

            // For network storage, an unreachable path gets one connection attempt, and init
            // continues if it succeeds. Any other unreachable target fails with TargetNotExist.
            if (false == BackupJob.IsTargetAccessible(_bkJob))
            {
                //only for LocalNetworkStorage
                if (JobTarget.LocalNetworkStorage == _bkJob.JobTarget)
                {
                    if (ConnectToLocalNetwork(_bkJob.TargetPath) != ShowDialogResult.SDR_Ok)
                    {
                        _jobRunningErrorCode = ErrorCode.NASCannotAccessed;
                    }
                }
                else
                {
                    _jobRunningErrorCode = ErrorCode.TargetNotExist;
                }

                if (ErrorCode.Succeeded != _jobRunningErrorCode)
                {
                    return false;
                }
            }

            if (IsNeedStopJobByBatteryStatus())
            {
                _jobRunningErrorCode = ErrorCode.BatteryLow;
                return false;
            }

            // Clean non-clean backup folder
            CleanNonCleanFolder();

            if (_transferFileStore != null)
            {
                _transferFileStore.IsForJsonSerial = true;
            }

            // Settings handed to TransferToHDD: archive flag, compression level, password, job ID
            // and name, target folder, and, below, the new folder name.
            _backupInitInfo = new HDDBACKUPINITINFO();
            _backupInitInfo.IsArchive = _bkJob.Option.IsArchive;
            _backupInitInfo.nCompressLevel = (int)_bkJob.Option.CompressLevel;
            _backupInitInfo.szPassword = _bkJob.Option.Password;
            _backupInitInfo.szJobID = _bkJob.JobID;
            _backupInitInfo.szJobName = _bkJob.JobName;
            _backupInitInfo.szTargetFolder = _bkJob.TargetPath;
            _logger.DebugFormat("TargetPath:{0}", _bkJob.TargetPath);
            // If the directory cannot be created, init ends with DirectoryCreatedFailed and the
            // target path as the error parameter.
            if (false == Directory.Exists(_bkJob.TargetPath))
            {
                bool bDirCreated = false;
                try
                {
                    Directory.CreateDirectory(_bkJob.TargetPath);
                    bDirCreated = true;
                }
                catch(Exception ex)
                {
                    bDirCreated = false;
                    _jobRunningErrorCode = ErrorCode.DirectoryCreatedFailed;
                    _errorParameter1 = _bkJob.TargetPath;
                    _logger.Debug("Directory.CreateDirectory Failed", ex);
                }

                if(false == bDirCreated)
                {
                    return false;
                }
            }

            //yyyyMMdd_HHmmss_xxxxxxxx
            _backupInitInfo.szBackupFolder = String.Format("{0}_{1}", DateTime.Now.ToString("yyyyMMdd_HHmmss"), _job.JobID);
            _logger.DebugFormat("JobRunning_Transfer szTargetFolder, {0}", _backupInitInfo.szTargetFolder);
            _logger.DebugFormat("JobRunning_Transfer szBackupFolder, {0}", _backupInitInfo.szBackupFolder);

            // For example, the target D:\Backup gives D:\Backup\yyyyMMdd_HHmmss_<JobID>; the index
            // file uses the same name plus ".nbix" in the target folder.
            _currentBackupDestinationFolder = Path.Combine(_backupInitInfo.szTargetFolder, _backupInitInfo.szBackupFolder);

            //yyyyMMdd_HHmmss_xxxxxxxx.nbix
            String backupXmlFolder = _backupInitInfo.szBackupFolder + ".nbix";

            // Kept so the job can be pointed back at the older backup if writing the new index or
            // copying it fails.
            _previousLastBackupFile = _bkJob.LastBackupFile;
            _lastBackupFile = new LastBackupFile();
            _lastBackupFile.Name = _backupInitInfo.szBackupFolder;
            _lastBackupFile.NbixName = backupXmlFolder;
            // The GUID of this run, also written into the .nbix header.
            _lastBackupFile.GUID = _currentGUID.ToString();
            _lastBackupFile.NbixFilePath = Path.Combine(_backupInitInfo.szTargetFolder, backupXmlFolder);
            return true;
        }

        public override void Uninit()
        {
            // Drops the failed item list before unregistering handlers and running the base
            // teardown.
            _transferFailedItems = null;

            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(NetworkEvent.SharedInstance, NetworkEventHandler);
                _evtDispatcher.removeEventHandler(LoginEvent.SharedInstance, LoginEventHandler);
            }
            base.Uninit();
        }

        /// <summary>
        /// Returns true at once when there is nothing to transfer. Otherwise it checks space,
        /// builds the JSON store and the data list, creates the transfer, marks the folder
        /// non-clean, starts the transfer and waits for it, then clears the marker and disposes the
        /// transfer. It returns false when cancelled or when Start fails.
        /// </summary>
        protected override bool JobRunning_Transfer()
        {
            _logger.Debug("JobRunning_Transfer Start");

            // With no changed files, no backup folder, .nbi or .nbix is produced for this run.
            if (null == _transferFileStore || _transferFileStore.TotalChangedFileCount <= 0)
            {
                _logger.Debug("No File need transfer, return true");
                return true;
            }

            // Only the changed files' total size is checked, plus reserved_space.
            long requiredSpace = _transferFileStore.TotalChangedFileSize;
            if (!IsFreeSpaceAvaliable(requiredSpace))
            {
                _jobRunningErrorCode = ErrorCode.BackupOutOfSpace;
                _logger.Info("IsFreeSpaceAvaliable Failed");
                return false;
            }

            var filesCount = _database.GetFilesCount();
            _logger.DebugFormat("JobRunning_Transfer _database.GetFilesCount, {0}", filesCount);
            // Sized for files indexed in this run plus those already in the job database; for
            // example, 200 indexed and 5,000 stored gives 5,200.
            _jsFileStore = JsonFileStoreFactory.GetStore(_transferFileStore.TotalIndexedFileCount + filesCount, _transferFileStore);

            _nbaList.Clear();

            // Starting from the previous backup's data list means the new .nbix names every
            // earlier data entry as well as this run's.
            if (null != _bkJob.LastBackupFile
                && !String.IsNullOrEmpty(_bkJob.LastBackupFile.NbixFilePath)
                && File.Exists(_bkJob.LastBackupFile.NbixFilePath))
            {
                LoadLastBackupNbaList(_bkJob.LastBackupFile.NbixFilePath);
            }

            // With archiving on, the entry becomes "yyyyMMdd_HHmmss_<JobID>.nba"; otherwise it is
            // the bare folder name.
            String newNbaFile = _backupInitInfo.szBackupFolder;
            if (_bkJob.Option.IsArchive)
            {
                newNbaFile = newNbaFile + ".nba";
            }
            _nbaList.Add(newNbaFile);

            _transferEvent = new ManualResetEvent(false);
            // A transfer object that already exists is used as it is. Only a newly created one
            // gets temp paths, a fresh failed list and reset status counters.
            if (null == _transferTo)
            {
                //yyyyMMdd_HHmmss_xxxxxxxx.nbix
                _nbixTmpFilePath = Path.Combine(FolderDefine.TempFolder, _lastBackupFile.NbixName);

                // When the job file is absent, _nbiTmpFilePath keeps whatever value it already
                // had.
                if (File.Exists(_job.JobFilePath))
                {
                    //yyyyMMdd_HHmmss_xxxxxxxx.nbi
                    string nbiFile = _backupInitInfo.szBackupFolder + ".nbi";
                    _nbiTmpFilePath = Path.Combine(FolderDefine.TempFolder, nbiFile);
                }

                // Passing this makes the On* methods below the callbacks for the transfer.
                _transferTo = new TransferToHDD(_backupInitInfo
                    , _nbiTmpFilePath
                    , _nbixTmpFilePath
                    , _transferFileStore
                    , _nbaList
                    , _jsFileStore
                    , this);

                _transferFailedItems = new List<TransferItem>();

                _job.JobStatus.TotalCount = _transferFileStore.TotalChangedFileCount;
                _job.JobStatus.FinishedCount = 0;
                _job.JobStatus.RemainingSize = requiredSpace;
                _job.JobStatus.TotalSize = requiredSpace;
                // With a single file the remaining time is set to 0. Otherwise the calculator is
                // asked before any block has been fed to it.
                if (_job.JobStatus.TotalCount == 1)
                {
                    _job.JobStatus.RemainingTime = 0;
                }
                else
                {
                    _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                }

                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            }

            // The folder is recorded as non-clean before any data is written, so a crash during
            // the transfer leaves a marker that CleanNonCleanFolder acts on.
            SaveNonCleanFolder(true);
            if (_isCancelled)
            {
                _transferTo.Dispose();
                _transferTo = null;
                return false;
            }

            if (null != _transferTo)
            {
                // When Start fails, the non-clean marker is not cleared, so the next init deletes
                // whatever partial folder exists.
                if(!_transferTo.Start())
                {
                    _transferEvent.Reset();
                    _transferTo.Dispose();//dispose
                    _transferTo = null;
                    return false;
                }

                // Blocks until OnTransferEnd sets the event. Stop and the network handler stop the
                // transfer from other threads while this thread waits.
                _transferEvent.WaitOne();
            }

            // Removes the marker unless the run failed and the target is now unreachable.
            SaveNonCleanFolder(false);
            _transferEvent.Reset();
            _transferTo.Dispose();
            _transferTo = null;

            _nbaList.Clear();
            _transferFailedItems = null;

            _logger.Debug("JobRunning_Transfer End");
            // A cancelled run returns false even though the transfer object has already been
            // disposed.
            if (_isCancelled)
            {
                return false;
            }

            return true;
        }

        protected override void JobRunning_End(DateTime dtLastRunTime)
        {
            base.JobRunning_End(dtLastRunTime);

            // The JSON store lives from JobRunning_Transfer until here, so SerialNbixFile and the
            // post-run steps can still read it.
            if (null != _jsFileStore)
            {
                _jsFileStore.Close();
                _jsFileStore = null;
            }

            _transferFailedItems = null;
        }

        public override Boolean Stop(Boolean isStopForOtherJob)
        {
            // The active transfer is stopped first so the thread waiting in JobRunning_Transfer
            // can be released before the base stop logic runs.
            if (null != _transferTo)
            {
                _transferTo.Stop();
            }
            return base.Stop(isStopForOtherJob);
        }

        /// <summary>
        /// Resumes automatically only when the condition behind the last error has cleared: sign-in
        /// restored, target reachable again, battery sufficient, or subscription still in effect. A
        /// temporary abort for another job always resumes, and every other error never does.
        /// </summary>
        protected override bool CanAutoResume()
        {
            var res = false;
            switch (_job.Error.ErrorCode)
            {
                case ErrorCode.NotLogin:
                    if (GetCloudInstance()?.IsSignedIn == true)
                    {
                        res = true;
                    }

                    break;
                case ErrorCode.TempAbortForOtherJob :
                    res = true;
                    break;
                case ErrorCode.TargetNotExist:
                case ErrorCode.NASCannotAccessed:
                    res = BackupJob.IsTargetAccessible(_bkJob);
                    break;
                case ErrorCode.BatteryLow:
                    res = CanAutoResumeByBatteryStatus();
                    break;
                case ErrorCode.SubscriptionOutOfDate:
                    //allow auto-resume if subscription is still in effect.
                    if (!ProFeatureHelper.IsProFeatureOutOfDate(_bkJob))
                    {
                        res = true;
                    }
                    break;
                default:
                    //do nothing
                    break;
            }
            return res; 
        }

        public void OnTransferStart()
        {
            // Starts the speed measurement, then publishes the current progress.
            _speedCalc.StartCalculation();
            _job.JobStatus.Progress = GetProgress();
        }

        /// <summary>
        /// Copies the temp .nbi and .nbix into the target folder, overwriting files with the same
        /// names, and rebuilds the history database. This happens only when files were backed up
        /// and both temp paths are set.
        /// </summary>
        protected override void JobRunning_AfterSuccessfulRunning(DateTime dtLastRunTime)
        {
            try
            {
                if (true == _hasFileBackedup
                    && !String.IsNullOrEmpty(_nbiTmpFilePath)
                    && !String.IsNullOrEmpty(_nbixTmpFilePath))
                {
                    // Points the job at the previous backup during copying; it moves to the new
                    // backup only after both copies succeed.
                    _bkJob.LastBackupFile = _previousLastBackupFile;

                    String nbiFilePath;
                    String nbixFilePath;
                    String nbiFile;
                    String nbixFile;

                    //yyyyMMdd_HHmmss_xxxxxxxx.nbi
                    nbiFile = _backupInitInfo.szBackupFolder + ".nbi";
                    nbiFilePath = Path.Combine(_bkJob.TargetPath, nbiFile);
                    //yyyyMMdd_HHmmss_xxxxxxxx.nbix
                    nbixFile = _backupInitInfo.szBackupFolder + ".nbix";
                    nbixFilePath = Path.Combine(_bkJob.TargetPath, nbixFile);

                    File.Copy(_nbiTmpFilePath, nbiFilePath, true);
                    File.Copy(_nbixTmpFilePath, nbixFilePath, true);
                    _bkJob.LastBackupFile = _lastBackupFile;

                    // Serialises the history rebuild with any other code that locks this instance.
                    lock (this)
                    {
                        UpdateHDDHistoryDatabase();
                    }
                }

                // Any exception from the copy or the history update is logged, the base success
                // handling is skipped and the job is marked as failed here.
                base.JobRunning_AfterSuccessfulRunning(dtLastRunTime);
            }
            catch (Exception e)
            {
                // Any failure is reported as out of space on the target's drive root; for example,
                // D:\Backup gives D:\.
                _logger.Error("JobRunning_Finalize Failed", e);
                _jobRunningErrorCode = ErrorCode.OutOfSpaceWithPath;
                _errorParameter1 = Directory.GetDirectoryRoot(_bkJob.TargetPath);
            }
        }

        private Boolean IsFreeSpaceAvaliable(Int64 requiredSpace)
        {
            _logger.InfoFormat("IsFreeSpaceAvaliable, required[{0}], reserved_space[{1}]"
                    , requiredSpace, reserved_space);
            Int64 freeSpace = Utilities.Common.Utility.GetAvailableFreeSpace(_bkJob.TargetPath);
            _logger.InfoFormat("GetAvailableFreeSpace, freeSpace[{0}].", freeSpace);
            // The comparison is strict. For example, 1 GiB of changes needs more than
            // 1,073,741,824 + 104,857,600 = 1,178,599,424 free bytes.
            if (freeSpace > (requiredSpace + reserved_space))
            {
                return true;
            }

            return false;
        }

        public void OnItemTransferStart(TransferItem item)
        {
            // Nothing need to do
        }

        public void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            // Nothing need to do
        }

        /// <summary>
        /// For a real item, updates counts, size, speed, remaining time and progress, and records a
        /// failure. A null item is the signal to write the index and job file.
        /// </summary>
        public void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            if (null != item)
            {
                // FinishedCount includes failures, while SucceededCount counts only successes. A
                // null result counts as finished but as neither success nor failure.
                _job.JobStatus.FinishedCount++;
                _speedCalc.TransferBlock(item.Size);
                // RemainingSize falls by each item's size, whatever the result; for example, 300
                // MB total minus a 100 MB item leaves 200 MB for the time estimate.
                _job.JobStatus.RemainingSize -= item.Size;
                _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

                if (null != result && result.IsSucceeded)
                {
                    _job.JobStatus.SucceededCount++;
                    _job.JobStatus.SucceededSize += item.Size;
                }

                if (null != result && !result.IsSucceeded)
                {
                    var failedFile = new FailedFile();
                    failedFile.FilePath = item.PathFrom;
                    failedFile.ErrorCode = result.ErrCode;
                    _failedFileList.Add(failedFile);
                }

                _job.JobStatus.Progress = GetProgress();
            }
            else
            {
                // Writing the index happens on the transfer's callback thread before the transfer
                // reports its end.
                DateTime startTime = DateTime.Now;
                _logger.Debug("===>>>==>SerialNbixFile Start");
                SerialNbixFile();
                _logger.DebugFormat("===>>>==>SerialNbixFile End, Use Time=[{0}]", DateTime.Now - startTime);
            }
        }

        public void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            // Nothing need to do
        }

        public void OnTransferEnd(TransferResult result)
        {
            _speedCalc.EndCalculation();

            // A cancelled run keeps the error it already has; otherwise the transfer's error is
            // taken. The succeeded figures are zeroed so a failed run reports nothing backed up.
            if (null != result && !result.IsSucceeded)
            {
                _jobRunningErrorCode = _isCancelled ? _jobRunningErrorCode : result.ErrCode;
                _job.JobStatus.SucceededCount = 0;
                _job.JobStatus.SucceededSize = 0;

                if (_jobRunningErrorCode == ErrorCode.OutOfSpaceWithPath)
                {
                    // The out-of-space error names the system drive root, for example C:\.
                    _errorParameter1 = Directory.GetDirectoryRoot(Environment.SystemDirectory);
                }
                else if (_jobRunningErrorCode == ErrorCode.DatabaseOperationError)
                {
                    _errorParameter1 = result.ExtraErrMsg;
                }
            }

            // Progress is set to 100 and the waiter is released whether the transfer succeeded or
            // not.
            _job.JobStatus.Progress = 100;
            _transferEvent.Set();
        }

        /// <summary>
        /// Writes the .nbix to temp, points the job at the new backup and saves the job to the
        /// .nbi. A null writer becomes DatabaseOperationError when the store reports a SQLite
        /// error, and out of space otherwise. An exception restores the previous LastBackupFile.
        /// </summary>
        private void SerialNbixFile()
        {
            try
            {
                // Stamped before the job is saved, so the .nbi records this run's time.
                _job.LastRunTime = DateTime.Now;

                NbixJsonWrite jsonWrite = InitializeNbixJsonWrite();
                if (null != jsonWrite)
                {
                    using (jsonWrite)
                    {
                        DateTime startTime = DateTime.Now;
                        _logger.Info("===>>>==>jsonWrite.Serial Start");
                        jsonWrite.Serial(_nbixTmpFilePath);
                        _logger.InfoFormat("===>>>==>jsonWrite.Serial End, Time={0}"
                            , DateTime.Now - startTime);

                        // Set before saving so that the saved job already refers to the new
                        // backup.
                        _bkJob.LastBackupFile = _lastBackupFile;

                        JobLoader jobLoader = new JobLoader();
                        jobLoader.Save(_job, _nbiTmpFilePath);
                    }
                }
                else
                {
                    if (_jsFileStore.LastError != SqliteError.SQLITE_OK)
                    {
                        _jobRunningErrorCode = ErrorCode.DatabaseOperationError;
                        _errorParameter1 = JobError.GetDatabaseErrorString(_jsFileStore.LastError);
                        _logger.DebugFormat("HDDBackupJobRunner:SerialNbixFile:_jsFileStore.LastError: {0}, message: {1}", _jobRunningErrorCode, _errorParameter1);
                    }
                    else
                    {
                        _jobRunningErrorCode = ErrorCode.OutOfSpaceWithPath;
                        _errorParameter1 = Directory.GetDirectoryRoot(Environment.SystemDirectory);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("SerialNbixFile Failed", e);
                _bkJob.LastBackupFile = _previousLastBackupFile;
                _jobRunningErrorCode = ErrorCode.OutOfSpaceWithPath;
                _errorParameter1 = Directory.GetDirectoryRoot(Environment.SystemDirectory);
            }
        }

        private void NetworkEventHandler(Object sender, EventArgs e)
        {
            // Only network-storage targets react, and only to an event whose Alive flag is false
            // while a transfer is running.
            if (_bkJob.JobTarget != JobTarget.LocalNetworkStorage)
            {
                return;
            }

            NetworkEventArgs networkEventArgs = e as NetworkEventArgs;
            if (null != networkEventArgs && false == networkEventArgs.Alive)
            {
                if (JobState.Running == _job.JobStatus.RunningState && null != _transferTo)
                {
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                    _transferTo.Stop();
                }
            }
        }

        private void LoginEventHandler(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Steps run in order: flush the cache, fill the header and the data list, load the
        /// previous folder map, merge this run's transfer files, generate the folder map with the
        /// failed files, and copy all folders in. It returns null as soon as the store reports a
        /// SQLite error.
        /// </summary>
        private NbixJsonWrite InitializeNbixJsonWrite()
        {
            _jsFileStore.FlushCache();

            NbixJsonWrite jsonWrite = new NbixJsonWrite(_jsFileStore);

            // e.g. 3.5.113.0
            jsonWrite.NbixHeader.Header.Product = Utility.GetProductVersion();
            jsonWrite.NbixHeader.Header.Major = _bkJob.Version;
            jsonWrite.NbixHeader.Header.Minor = _bkJob.MinorVersion;
            // e.g. 0E26C96F-F591-4F79-9910-0EAABDE89FF3
            jsonWrite.NbixHeader.Header.Guid = _currentGUID.ToString();
            jsonWrite.NbixHeader.Header.JobGuid = _bkJob.JobID;
            jsonWrite.NbixHeader.Header.BackupGuid = _backupGUID.ToString();

            jsonWrite.NbixCopyRightDescriptor.Copyright = Utility.GetProductCopyright();

            // Add nba list
            foreach (String nbaPath in _nbaList)
            {
                // One descriptor per data entry, in list order: earlier backups first, this run
                // last.
                DataDescriptorInfo dataDesc = new DataDescriptorInfo
                {
                    Name = nbaPath
                };

                jsonWrite.NbixDataDescriptor.DataArray.Add(dataDesc);
            }

            DateTime startTime = DateTime.Now;
            _logger.InfoFormat("===>>>==>Nbix, Before GetFolderMapEx, WorkingSet:{0}"
                , Environment.WorkingSet);

            // Without a previous index, only this run's files reach the folder map.
            if (null != _bkJob.LastBackupFile
                && File.Exists(_bkJob.LastBackupFile.NbixFilePath))
            {
                NbixJsonWrite.GetFolderMapEx(_bkJob.LastBackupFile.NbixFilePath, _jsFileStore);

                _logger.InfoFormat("===>>>==>Nbix, After GetFolderMapEx, WorkingSet:{0}"
                    , Environment.WorkingSet);
            }
            else
            {
                _logger.InfoFormat("===>>>==>Nbix File is not existed", _bkJob.LastBackupFile?.NbixFilePath);
            }
            _logger.InfoFormat("===>>>==>Nbix, Use Time=[{0}]", DateTime.Now - startTime);

            startTime = DateTime.Now;
            if (_jsFileStore.LastError != SqliteError.SQLITE_OK)
            {
                return null;
            }

            _logger.Info("===>>>==>Nbix MergeTransferJson Start");
            _jsFileStore.MergeTransferFiles();
            if (_jsFileStore.LastError != SqliteError.SQLITE_OK)
            {
                return null;
            }
            _logger.InfoFormat("===>>>==>Nbix, MergeTransferJson End, WorkingSet:{0}"
                 , Environment.WorkingSet);
            _logger.InfoFormat("===>>>==>Nbix, Use Time=[{0}]", DateTime.Now - startTime);

            startTime = DateTime.Now;
            _logger.Info("===>>>==>Nbix GenerateFolderMap Start");
            // The failed files gathered in OnItemTransferEnd are passed into folder map
            // generation.
            _jsFileStore.GenerateFolderMap(_failedFileList);
            _logger.InfoFormat("===>>>==>Nbix, GenerateFolderMap End, WorkingSet:{0}"
            , Environment.WorkingSet);
            _logger.InfoFormat("===>>>==>Nbix, Use Time=[{0}]", DateTime.Now - startTime);

            if (_jsFileStore.LastError != SqliteError.SQLITE_OK)
            {
                return null;
            }

            startTime = DateTime.Now;
            // The folders are added to the writer only after every store step reported SQLITE_OK.
            IList<FolderInfo> folderList = _jsFileStore.GetAllFolders();
            _logger.InfoFormat("===>>>==>Nbix GetAllFolders, Use Time=[{0}]", DateTime.Now - startTime);
            foreach (FolderInfo folder in folderList)
            {
                jsonWrite.NbixFolderList.Add(folder);
            }

            _logger.InfoFormat("===>>>==>Nbix, WorkingSet:{0}"
                , Environment.WorkingSet);
            _logger.InfoFormat("===>>>==>Nbix, Use Time=[{0}]", DateTime.Now - startTime);
            return jsonWrite;
        }

        private void LoadLastBackupNbaList(String nbixPath)
        {
            // Replaces the list with the previous index's data names; a null descriptor leaves it
            // empty.
            _nbaList.Clear();
            NbixJsonWrite nbixJsonWrite = new NbixJsonWrite(null);

            DataDescriptor dataDescriptor = nbixJsonWrite.GetDataDescriptor(nbixPath);
            if (null != dataDescriptor)
            {
                foreach(DataDescriptorInfo dataDescriptorInfo in dataDescriptor.DataArray)
                {
                    _nbaList.Add(dataDescriptorInfo.Name);
                }
            }
        }

        /// <summary>
        /// Empties the job database, then reads every indexed item in batches of 1,000 and skips
        /// failed files. It writes the rest as Backedup with one shared timestamp, inserting every
        /// 1,000 rows and the remainder at the end. For example, 2,500 kept files are inserted as
        /// 1,000, 1,000, then 500. Exceptions are logged and swallowed, so the database may be left
        /// partly filled.
        /// </summary>
        private void UpdateHDDHistoryDatabase()
        {
            var startTime = DateTime.Now;
            _logger.Debug("HDD UpdateHistoryDatabase Start");

            IList<BackupDbFile> files = new List<BackupDbFile>();
            DateTime backupTime = DateTime.Now;

            try
            {
                _database.CleanAll();
                _transferFileStore.GetItemsStart(false);
                while (!_transferFileStore.IsReadEnd)
                {
                    IList<IndexingFile> indexingFiles = _transferFileStore.GetNextIndexingItems(BATCH_INSERT_COUNT);
                    if (null != indexingFiles)
                    {
                        foreach (IndexingFile file in indexingFiles)
                        {
                            if (IsFailedFile(file.FullName))
                            {
                                continue;
                            }

                            BackupDbFile dbFile = FromLocalFileInfo(file);

                            files.Add(dbFile);

                            dbFile.LocalFileState = LocalFileState.Backedup;
                            dbFile.LastBackedupTime = backupTime;
                            dbFile.BackedupFileSize = file.Length;
                            // The ID joins the file's CRC and JSON data with "/".
                            dbFile.BackedupFileId = String.Format("{0}/{1}", file.CRC, file.JsonData);

                            if (files.Count >= BATCH_INSERT_COUNT)
                            {
                                _database.InsertFiles(files);
                                files.Clear();
                            }
                        }
                    }
                }

                if (files.Count > 0)
                {
                    _database.InsertFiles(files);
                    files.Clear();
                }
            }
            catch(Exception ex)
            {
                _logger.Error("UpdateHistoryDatabase", ex);
            }

            _logger.DebugFormat("HDD UpdateHistoryDatabase End, Time={0}", DateTime.Now - startTime);
        }

        public FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            // Conflicts are always resolved by keeping the existing target file.
            return FileConflictAction.FCA_NotReplace;
        }

        /// <summary>
        /// Loads the job settings, or starts new ones. At the start it records the folder; at the
        /// end it keeps the record only when the run failed and the target is unreachable, and
        /// removes it otherwise. The settings are saved on every call.
        /// </summary>
        private void SaveNonCleanFolder(bool isStart)
        {
            var jobSetting = JobSetting.Load(_job.JobID);
            if (null == jobSetting)
            {
                jobSetting = new JobSetting();
            }

            if (true == isStart)
            {
                jobSetting.SetSetting("Non-Clean-Folder", _currentBackupDestinationFolder);
            }
            else
            {
                bool needRemoveNonCleanSetting = true;
                //NOTE: When network brock done, we hope to keep the using backup folder
                if (ErrorCode.Succeeded != _jobRunningErrorCode && !BackupJob.IsTargetAccessible(_bkJob))
                {
                    jobSetting.SetSetting("Non-Clean-Folder", _currentBackupDestinationFolder);
                    needRemoveNonCleanSetting = false;
                }

                if(needRemoveNonCleanSetting)
                {
                    jobSetting.RemoveByKey("Non-Clean-Folder");
                }
            }

            JobSetting.Save(_job.JobID, jobSetting);
        }

        private void CleanNonCleanFolder()
        {
            // With no saved settings there is no marker, so nothing is deleted.
            var jobSetting = JobSetting.Load(_job.JobID);
            if (null == jobSetting)
            {
                return;
            }

            try
            {
                var nonCleanFolder = jobSetting.GetByKey("Non-Clean-Folder");
                if (String.IsNullOrEmpty(nonCleanFolder))
                {
                    return;
                }
                                
                // The folder's own name becomes the prefix for the archive files beside it; for
                // example, a folder X matches X.nba and X-anything.nba in the parent.
                var parentFolder = Path.GetDirectoryName(nonCleanFolder);
                var nonCleanFileNamePrefix = Path.GetFileName(nonCleanFolder);
                _logger.DebugFormat("Find a Non-Clean Folder", nonCleanFolder);
                if (Directory.Exists(nonCleanFolder))
                {
                    _logger.DebugFormat("Directory.Exists", nonCleanFolder);
                    // Deleted recursively, including everything the interrupted run wrote.
                    Directory.Delete(nonCleanFolder, true);
                }

                var parentDirectoryInfo = new DirectoryInfo(parentFolder);
                //"yyyyMMdd_HHmmss_xxxxxxxx*.nba"
                var nonCleanFileSearchPattern = nonCleanFileNamePrefix + "*.nba";
                FileInfo[] fileInfos = parentDirectoryInfo.GetFiles(nonCleanFileSearchPattern);
                if (null != fileInfos)
                {
                    foreach (var fileInfo in fileInfos)
                    {
                        _logger.DebugFormat("File.Exists", fileInfo.FullName);
                        File.Delete(fileInfo.FullName);
                    }
                }
            }
            catch(Exception e)
            {
                _logger.DebugFormat("CleanNonCleanFolder", e);
            }
            finally
            {
                // The marker is dropped even if deletion failed, so a failed cleanup is not
                // retried on later runs.
                jobSetting.RemoveByKey("Non-Clean-Folder");
            }

            JobSetting.Save(_job.JobID, jobSetting);
        }
    }
}
