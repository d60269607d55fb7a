/*
 * Drives the transfer phase of a backup job to a WebDAV destination and records its outcome.
 * JobRunning_Init checks network and battery, then JobRunning_Transfer seeds the job totals,
 * starts a TransferToWebDav with this runner as its callback and polls a ManualResetEvent until
 * OnTransferEnd sets it. Per-item callbacks update progress and speed, write each succeeded item
 * to the database and collect failed files. Network and power events arrive on other threads; a
 * suspend opens a window in which network drops are tolerated, and a one-second timer closes it
 * two minutes after resume.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Extension;
using NorveTor.Models;
using NorveTor.Transfer;
using Microsoft;
using System;
using System.Collections.Generic;
using System.Threading;
using Utilities.Extensions;

#pragma warning disable IDE0079 // 请删除不必要的忽略
#pragma warning disable IDE1006 // 命名样式

namespace NorveTor.Runner
{
    class WebDavBackupJobRunner : BackupJobRunner, ITransferCallback
    {
        /// <summary>
        /// A Transfer Job is consisted of many smallest transfer items, this class remembers these smallest transfer items.
        /// </summary>
        private IList<TransferItem> _transferredItems;
        /// <summary>
        /// Set on system suspend and cleared by ResumeTimerCallback when the post-resume window
        /// expires; while it is set, NetworkEventHandler does not stop the job. It is read there
        /// without taking the lock.
        /// </summary>
        private volatile bool isResuming = false;
        private Timer resumingTimer = null;
        /// <summary>
        /// Shared by JobRunning_Transfer and the progress callbacks to derive average speed and
        /// remaining seconds.
        /// </summary>
        private SpeedCalculator _speedCalc = new SpeedCalculator(307200);
        private ManualResetEvent _transferEvent = null;
        /// <summary>
        /// Batch size for database writes of succeeded items; at 1, every successful item is
        /// written in OnItemTransferEnd as soon as it finishes.
        /// </summary>
        private const int _uploadItemsCount = 1;
        /// <summary>
        /// Length of the post-resume window in milliseconds: 120000 divided by the 1000 ms tick
        /// gives 120 timer ticks before errors are recognized again.
        /// </summary>
        private const int waitPowerResumeInterval = 120000;
        private const int resumeTimerInterval = 1000;
        /// <summary>
        /// Classification of the latest database failure; once it is not NoError it overrides the
        /// transfer result in OnTransferEnd.
        /// </summary>
        private ErrorCode databaseError = ErrorCode.NoError;
        /// <summary>
        /// True only after a Corrupt SQLite error; HandleDatabase consumes it and rebuilds the
        /// database.
        /// </summary>
        private bool databaseRebuildPending;
        /// <summary>
        /// Milliseconds left in the resume window, counted down by ResumeTimerCallback.
        /// </summary>
        private int resumeTimerDuration = 0;


        public WebDavBackupJobRunner(BackupJob job) : base(job) { }

        /// <summary>
        /// Handlers are attached only after base initialization succeeds; Uninit detaches the same
        /// two handlers.
        /// </summary>
        public override bool Init(NorveTor.Event.EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }

            if (_database != null)
            {
                // Requests SQLite's FULL synchronous mode for this job's database, so each
                // per-item record committed during the transfer is flushed to disk.
                _database.PragmaSyncMode = NorveTor.Database.PragmaSynchronousMode.Full;
            }

            _evtDispatcher.addEventHandler(NorveTor.Event.NetworkEvent.SharedInstance, NetworkEventHandler);
            _evtDispatcher.addEventHandler(NorveTor.Event.SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);

            return true;
        }

        public override void Uninit()
        {
            // Handlers are detached and the resume timer disposed before base.Uninit runs, so no
            // further events reach this runner during teardown.
            if (_evtDispatcher != null)
            {
                _evtDispatcher.removeEventHandler(NorveTor.Event.NetworkEvent.SharedInstance, NetworkEventHandler);
                _evtDispatcher.removeEventHandler(NorveTor.Event.SystemPowerChangedEvent.SharedInstance, SystemPowerChangedEventHandler);

                CleanResumeTimer();
            }

            base.Uninit();
        }

        public override bool Stop(bool isStopForOtherJob)
        {
            // The base stop runs first and then InternalStop; the value returned is the base
            // result.
            bool ret = base.Stop(isStopForOtherJob);
            InternalStop();
            return ret;
        }

        protected override void InternalStop()
        {
            base.InternalStop();
        }

        protected override bool JobRunning_Init()
        {
            if (!base.JobRunning_Init())
            {
                _logger.Debug("base.JobRunning_Init() Failed");
                return false;
            }

            // Refuses to start while offline or on low battery, leaving the reason in
            // _jobRunningErrorCode for the caller.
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

            lock (this)
            {

            }

            return true;
        }

        /// <summary>
        /// Check if the job can be executed within progress
        /// </summary>
        /// <returns></returns>
        protected override bool JobRunning_Transfer()
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            _logger.Debug("JobRunning_Transfer Start");

            // Created before Start because OnTransferEnd may fire on another thread and set it at
            // any point after the transfer begins.
            _transferEvent = new ManualResetEvent(false);

            _transferTo = new TransferToWebDav(_transferFileStore, this, _bkJob);
            _transferredItems = new List<TransferItem>();

            // Totals come from the change scan; remaining size starts equal to total size and is
            // decreased by OnItemTransferProgress.
            _job.JobStatus.TotalCount = _transferFileStore.TotalChangedFileCount;
            _job.JobStatus.FinishedCount = 0;
            _job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _transferFileStore.TotalChangedFileSize;
            _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
            _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;

            // If Start returns false, no completion callback is awaited and the method goes
            // straight to cleanup.
            if (_transferTo.Start())
            {
                WaitTransferFinishOrStoppedByUser();
            }

            // Disposal happens under the same lock the progress callbacks and power handlers take.
            lock (this)
            {
                _transferTo.Dispose();
                _transferTo = null;
                _transferEvent.Dispose();
                _transferEvent = null;
            }

            _logger.Debug("JobRunning_Transfer End");

            stopwatch.Stop();

            _logger.Debug("@@@@@@@@@Backup cost " + stopwatch.Elapsed.ToString());

            // Returns true regardless of the outcome; failures are reported through
            // _jobRunningErrorCode, set in OnTransferEnd.
            return true;
        }

        /// <summary>
        /// Blocks the runner thread until OnTransferEnd sets _transferEvent, waking once per second
        /// between checks; there is no overall timeout, so it waits as long as the transfer takes.
        /// </summary>
        private void WaitTransferFinishOrStoppedByUser()
        {
            do
            {
                /// pause/stop
            } while (!_transferEvent.WaitOne(resumeTimerInterval));
        }

        /// <summary>
        /// Decides from the stored error whether a stopped job may restart itself:
        /// TempAbortForOtherJob always qualifies, NetworkDisconnected only if the network is ready
        /// now, BatteryLow according to the battery check, and every other code gives false.
        /// </summary>
        protected override bool CanAutoResume()
        {
            bool bRet = false;

            switch (_job.Error.ErrorCode)
            {
                case NorveTor.Error.ErrorCode.TempAbortForOtherJob:
                    bRet = true;
                    break;

                case NorveTor.Error.ErrorCode.NetworkDisconnected:
                    bRet = NetworkEvent.IsNetworkReady();
                    break;

                case NorveTor.Error.ErrorCode.BatteryLow:
                    bRet = CanAutoResumeByBatteryStatus();
                    break;

                default:
                    break;
            }

            return bRet;
        }

        /// <summary>
        /// Timer.Dispose(WaitHandle) returns at once and signals the handle when pending callbacks
        /// finish; the resume state is then reset so a later suspend starts from zero.
        /// </summary>
        private void CleanResumeTimer()
        {
            if (resumingTimer != null)
            {
                ManualResetEvent cleanResumeTimerHandle = new ManualResetEvent(false);
                resumingTimer.Dispose(cleanResumeTimerHandle);
            }

            resumingTimer = null;
            isResuming = false;
            resumeTimerDuration = 0;
        }

        private void NetworkEventHandler(object sender, EventArgs e)
        {
            NorveTor.Event.NetworkEventArgs networkEvent = e as NorveTor.Event.NetworkEventArgs;

            if (networkEvent != null)
            {
                // Only a loss of connectivity while the job is running stops it, and not inside a
                // suspend/resume window, where drops are expected.
                if (!networkEvent.Alive && _job.JobStatus.RunningState == JobState.Running)
                {
                    if (_transferTo != null && !isResuming)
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

            NorveTor.Event.SystemPowerChangedEventArgs powerEvent = e as NorveTor.Event.SystemPowerChangedEventArgs;
            if (powerEvent == null)
            {
                return;
            }
            _logger.DebugFormat("SystemPowerChangedEventHandler, PowerMode= {0}, Time:{1}", powerEvent.PowerMode, powerEvent.occurTime);
            if (_transferTo != null)
            {
                // On suspend, isResuming is set and IgnoreError is called on the transfer;
                // RecognizeError reverses this when the resume window ends.
                if (powerEvent.PowerMode == Microsoft.Win32.PowerModes.Suspend)
                {
                    lock (this)
                    {
                        isResuming = true;
                        (_transferTo as TransferToWebDav).IgnoreError();
                    }
                }
                else if (powerEvent.PowerMode == Microsoft.Win32.PowerModes.Resume)
                {
                    lock (this)
                    {
                        // Each resume event restarts the full 120-second window; the timer is
                        // created once with due time 0 and a one-second period and keeps ticking
                        // until CleanResumeTimer disposes it.
                        resumeTimerDuration = waitPowerResumeInterval;
                        if (resumingTimer == null)
                        {
                            resumingTimer = new Timer(new TimerCallback(ResumeTimerCallback), null, 0, resumeTimerInterval);
                        }
                    }
                }
            }
        }

        private void ResumeTimerCallback(Object context)
        {
            lock (this)
            {
                // Ticks do nothing unless a suspend set isResuming and a resume armed the
                // duration. Example: 120000 ms drops by 1000 per tick and reaches 0 on the 120th
                // tick, which closes the window and calls RecognizeError.
                if (isResuming && resumeTimerDuration > 0)
                {
                    resumeTimerDuration -= resumeTimerInterval;

                    if (resumeTimerDuration <= 0)
                    {
                        _logger.Debug("Resume period is end");
                        resumeTimerDuration = 0;
                        isResuming = false;
                        (_transferTo as TransferToWebDav)?.RecognizeError();
                    }
                }
            }
        }

        /// <summary>
        /// Classifies a SQLite failure: result code Corrupt becomes DatabaseCorrupt and schedules a
        /// rebuild, and any other code becomes DatabaseError.
        /// </summary>
        private void HandleDatabaseError(System.Data.SQLite.SQLiteException dbExpcetion, bool shouldStop = true)
        {
            if (dbExpcetion.IsNull())
            {
                return;
            }

            databaseError = dbExpcetion.ResultCode == System.Data.SQLite.SQLiteErrorCode.Corrupt ? ErrorCode.DatabaseCorrupt : ErrorCode.DatabaseError;
            databaseRebuildPending = databaseError == ErrorCode.DatabaseCorrupt;

            if (shouldStop)
            {
                // Stop is queued to the thread pool so the transfer callback that hit the error
                // returns instead of calling Stop on its own thread.
                ThreadPool.QueueUserWorkItem(state => { _transferTo?.Stop(); });
            }
        }

        private void HandleDatabase()
        {
            // The flag is cleared before rebuilding, so one corruption triggers one rebuild even
            // if RebuildDatabase throws.
            if (databaseRebuildPending)
            {
                databaseRebuildPending = false;
                _database.RebuildDatabase();
            }
        }

        /// <summary>
        /// Both start overloads only set initial progress and start speed measurement; backup
        /// totals were already set in JobRunning_Transfer, so the counts passed to the second
        /// overload are not used.
        /// </summary>
        public void OnTransferStart()
        {
            lock (this)
            {
                _job.JobStatus.Progress = GetProgress();

                _speedCalc?.StartCalculation();
            }
        }

        public void OnTransferStart(int lTotalCount, long llTotalSize)
        {
            lock (this)
            {
                _job.JobStatus.Progress = GetProgress();

                _speedCalc?.StartCalculation();
            }
        }

        public void OnTransferEnd(TransferResult result)
        {
            _logger.Debug("OnTransferEnd");

            try
            {
                // Flushes succeeded items still queued, for example after an earlier write failed;
                // a database error here is recorded without queuing another stop because the
                // transfer is already ending.
                if (_transferredItems != null && _transferredItems.Count > 0)
                {
                    try
                    {
                        UpdateTransferredItems(_transferredItems);
                    }
                    catch (System.Data.SQLite.SQLiteException dbExpcetion)
                    {
                        HandleDatabaseError(dbExpcetion, false);
                    }

                    _transferredItems.Clear();
                    HandleDatabase();
                }

                // Error precedence: a database error wins, then the transfer result's code unless
                // the job was cancelled.
                if (databaseError != ErrorCode.NoError)
                {
                    _jobRunningErrorCode = databaseError;
                }
                else if (!result.IsNull() && !_isCancelled)
                {
                    _jobRunningErrorCode = result.ErrCode;
                }

                //When networkEvent occurred, network need seconds to update state, so here's the compensation.
                if (_jobRunningErrorCode != ErrorCode.NoError && !NetworkEvent.IsNetworkReady())
                {
                    // For example, an item timeout that coincides with a dropped link is reported
                    // as NetworkDisconnected rather than as the transfer's own error.
                    _jobRunningErrorCode = ErrorCode.NetworkDisconnected;
                }

                _speedCalc?.EndCalculation();

                _job.JobStatus.Progress = 100;
            }
            catch (Exception e)
            {
                _logger.Error("OnTransferEnd", e);
            }
            finally
            {
                // Set in finally so WaitTransferFinishOrStoppedByUser is released even when the
                // bookkeeping above throws.
                _transferEvent?.Set();
            }
        }

        public void OnItemTransferStart(TransferItem item) { }

        /// <summary>
        /// Each reported TransferredSize is subtracted from RemainingSize and fed to the speed
        /// calculator as one block; remaining time is then recomputed from the new remaining size.
        /// </summary>
        public void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
            if (item.IsNull() || progress.IsNull())
            {
                return;
            }

            _logger.DebugFormat("OnItemTransferEnd, From:{0}, To:{1}, Size:{2}", item.PathFrom, item.PathTo, item.Size);

            lock (this)
            {
                _speedCalc.TransferBlock(progress.TransferredSize);
                _job.JobStatus.RemainingSize -= progress.TransferredSize;
                _job.JobStatus.RemainingTime = _speedCalc.CalculateRemainTime((long)_job.JobStatus.RemainingSize).TotalSeconds;
                _job.JobStatus.CurrentSpeed = _speedCalc.AverageSpeed;
            }
        }

        public void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
            if (item.IsNull() || result.IsNull())
            {
                return;
            }

            _logger.DebugFormat("OnItemTransferEnd, From:{0}, To:{1}, Size:{2}, IsSucceeded:{3}, TransferError:{4}, HResult:{5}",
                item.PathFrom, item.PathTo, item.Size, result.IsSucceeded, result.TransferError, result.HResult);

            try
            {
                lock (this)
                {
                    // FinishedCount and progress advance for every item, including failed and
                    // cancelled ones.
                    _job.JobStatus.FinishedCount++;
                    _job.JobStatus.Progress = GetProgress();

                    if (result.IsSucceeded)
                    {
                        // LastBackupTime is stamped before the item is queued for
                        // UpdateTransferredItems.
                        item.LastBackupTime = DateTime.Now;             //zero-byte file may be not uploaded.

                        _transferredItems.Add(item);
                        if (_transferredItems.Count >= _uploadItemsCount)
                        {
                            // If the write throws, the list is not cleared, so the item stays
                            // queued for the flush in OnTransferEnd, and the transfer is stopped
                            // asynchronously.
                            try
                            {
                                UpdateTransferredItems(_transferredItems);
                                _transferredItems.Clear();
                            }
                            catch (System.Data.SQLite.SQLiteException dbExpcetion)
                            {
                                HandleDatabaseError(dbExpcetion, true);
                            }

                            HandleDatabase();
                        }

                        _job.JobStatus.SucceededCount++;
                        _job.JobStatus.SucceededSize += item.Size;
                    }
                    else
                    {
                        //cancelled by user ctrl-c
                        if (result.TransferError == TransferError.Cancelled || result.WebDavError == BackItUp.OnlineService.WebDav.WebDavError.Cancelled)
                        {
                            // Cancelled items are neither added to the failed list nor counted as
                            // succeeded.
                            return;
                        }

                        // A failed item is recorded with its unescaped source path, the WebDAV
                        // error mapped to an ErrorCode, and the cloud name as its parameter.
                        FailedFile failedFile = new FailedFile();
                        failedFile.FilePath = System.Uri.UnescapeDataString(item.PathFrom);
                        failedFile.ErrorCode = WebDavErrorConverter.ConvertToErrorCode(result.WebDavError);
                        failedFile.Parameter1 = _bkJob.GetCloudName();

                        _failedFileList.Add(failedFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("OnItemTransferEnd", e);
            }
        }

        ///Uploading never cause conflict
        public NorveTor.Native.FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target) => NorveTor.Native.FileConflictAction.FCA_NotReplace;
    }
}
