/*
 * Base for restore runners that also acts as the ITransferCallback for the transfer held in
 * _transferFrom, with do-nothing callback defaults for subclasses to override. JobRunning_Init
 * first checks that the restore target folder can be written, by creating and deleting a temporary
 * file, and fails with TargetNotExist if not; it then defers to the job runner base. Helpers
 * collect the root drives of the selected files, check that those roots exist, and look up the
 * cloud instance for the job's online target and email.
 */
using System;
using System.Collections.Generic;
using NorveTor.Cloud;
using NorveTor.Error;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using Utilities.Common;

namespace NorveTor.Runner
{
    public abstract class RestoreJobRunner : JobRunner, ITransferCallback
    {
        protected TransferFrom _transferFrom;

        protected RestoreJob _restoreJob;

        /// <summary>
        /// Cleared at the start of each JobRunning_Init and returned by IsReadyToStart.
        /// </summary>
        protected bool _isReadyToRun;

        public RestoreJobRunner(Job job)
            : base(job)
        {
            // Null when the job is not a RestoreJob, since "as" does not throw.
            _restoreJob = _job as RestoreJob;
        }

        public override bool Init(Event.EventDispatcher evtDispatcher, IJobRunnerStatusCallback jobRunnerStatusCallback)
        {
            if (!base.Init(evtDispatcher, jobRunnerStatusCallback))
            {
                return false;
            }

            return true;
        }

        public override void Uninit()
        {
            base.Uninit();
        }

        /// <summary>
        /// The target check runs before the base init, so an unwritable target fails the job before
        /// any other setup.
        /// </summary>
        protected override bool JobRunning_Init()
        {
            _isReadyToRun = false;
            if (!IsTargetAccessable())
            {
                _jobRunningErrorCode = ErrorCode.TargetNotExist;
                _logger.DebugFormat("RestoreJobRunner, IsTargetAccessable= false, Target={0}", _restoreJob.TargetPath);
                return false;
            }

            return base.JobRunning_Init();
        }

        //Check whether the current runner is ready to start the transfer
        public override bool IsReadyToStart()
        {
            return _isReadyToRun;
        }

        #region ITransferCallback Members
        public virtual void OnTransferStart()
        {
        }

        public virtual void OnTransferStart(int lTotalCount, long llTotalSize)
        {
        }

        public virtual void OnItemTransferStart(TransferItem item)
        {
        }

        public virtual FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target)
        {
            return FileConflictAction.FCA_NotReplace;
        }

        public virtual void OnItemTransferEnd(TransferItem item, TransferResult result)
        {
        }

        public virtual void OnItemTransferProgress(TransferItem item, TransferProgress progress)
        {
        }

        public virtual void OnTransferEnd(TransferResult result)
        {
        }
        #endregion


        // Get all drivers that restore file paths included
        protected IList<string> GetAllRootDriver()
        {
            // Network paths keep their network folder name and local paths their drive root, for
            // example a file under C:\a\ gives C:\; each root is listed once, in order of first
            // appearance.
            IList<string> rootList = new List<string>();

            foreach (RestoreFile f in _restoreJob.SelectedFileList)
            {
                string root = null;
                if (Utility.IsNetworkPath(f.FilePath))
                {
                    root = Utility.GetNetworkPathFolderName(f.FilePath);
                }
                else
                {
                    root = Directory.GetDirectoryRoot(f.FilePath);
                }
                if (!rootList.Contains(root))
                {
                    rootList.Add(root);
                }
            }

            return rootList;
        }

        /// <summary>
        /// To determine whether the drivers in drivers list are accessible
        /// </summary>
        /// <returns>
        /// Return true if the drivers in drivers list are accessible, otherwise return false
        /// </returns>
        protected bool IsAllTargetAccessible(IList<string> rootList, out String cannotAccessablePath)
        {
            // A null list counts as accessible. The loop stops at the first root that does not
            // exist and returns it through the out value, which stays empty when every root
            // exists.
            cannotAccessablePath = String.Empty;
            _logger.Info("IsAllTargetAccessable");
            if (null == rootList)
            {
                return true;
            }

            bool isAccessable = true;
            foreach (string driver in rootList)
            {

                _logger.InfoFormat("Start check path:{0}", driver);
                if (!Directory.Exists(driver))
                {
                    _logger.Info("Directory is not exists, IsAllTargetAccessable Failed.");
                    isAccessable = false;
                    cannotAccessablePath = driver;
                    break;
                }
            }

            return isAccessable;
        }



        // Target Path may be destroyed, just judge , no exception
        protected bool IsTargetAccessable()
        {
            // An empty or null target returns true. An existing folder counts only if listing its
            // files and creating and deleting a random .tmp file both succeed; any exception is
            // logged and gives false. A missing folder gives false.
            bool isAccessable = false;

            string target = _restoreJob.TargetPath;
            if (!string.IsNullOrEmpty(target))
            {
                if (Directory.Exists(target))
                {
                    try
                    {
                        // Get some extra information
                        FileInfo[] files = new DirectoryInfo(target).GetFiles();
                        if (null != files)
                        {
                            LogHelper.UILogger.InfoFormat("Get Extra info Successed, Directory can be accessed. Files in Directory: {0}", files.Length);
                        }


                        String tmpFile = Path.Combine(target, Path.GetRandomFileName() + ".tmp");
                        using (File.Create(tmpFile))
                        {
                        }
                        File.Delete(tmpFile);

                        isAccessable = true;

                    }
                    catch (Exception ex)
                    {
                        LogHelper.UILogger.Info("Get Extra infor failed.", ex);
                    }
                }
                else
                {
                    _logger.Info("Directory is not exists, IsTargetAccessable Failed.");
                }
            }
            else
            {
                isAccessable = true;
            }
            return isAccessable;
        }

        protected IMyCloud GetCloudInstance()
        {

            // An empty email is passed when the job has no RestoreOption.
            RestoreJob job = _job as RestoreJob;
            return DataManager.GetCloudInstance(job.ExtendJobTarget.OnlineTarget, job.RestoreOption == null ? string.Empty : job.RestoreOption.OnlineUserEmail);
        }
    }

}
