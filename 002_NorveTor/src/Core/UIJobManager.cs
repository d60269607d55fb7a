/*
 * Keeps the UI's in-memory lists of backup, sync, mobile backup and restore jobs and mirrors
 * changes to disk and to the NorveTor core singleton. The constructor subscribes to the core's
 * ShowDialog and JobRunningStateChanged events and re-raises them to this class's own subscribers;
 * Destory removes those handlers and tears the core down. LoadJobs reads the saved *.nji job files
 * through JobLoader, attaches error records and status objects, applies freemium license limits,
 * fills the lists and picks the default backup job kept in app settings. The add methods save the
 * job file first and only then touch the lists, the core and the JobListModified event. The delete
 * methods remove the job file, its JobSetting and its error file before dropping the list entry
 * and the core registration. SaveJob refuses any job flagged IsDeleted, which every delete method
 * sets before removing files.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Extension;
using NorveTor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utilities.Common;

namespace NorveTor.Core
{
    public class UIJobManager
    {
        /// <summary>
        /// Job moved to the top of SortedBackupJobList; its JobID is written to the
        /// "DefaultBackupJob" app setting by LoadJobs, AddBackupJob and SetDefaultBackupJob.
        /// </summary>
        private BackupJob _defaultBackupJob = null;
        /// <summary>
        /// Local copy of the exit flag; the IsAppExit setter also pushes it to the core.
        /// </summary>
        private bool _isAppExit;

        /// <summary>
        /// ShowDialog and JobRunningStateChanged are forwarded unchanged from the core, while
        /// JobListModified is raised here by the add and delete methods.
        /// </summary>
        public event ShowDialogEventHandler ShowDialog;
        public event JobRunningStateChangedEventHandler JobRunningStateChanged;
        public event JobListModifiedEventHandler JobListModified;

        public bool IsAppExit
        {
            get { return _isAppExit; }
            // The setter writes both the local field and the core's flag, but the getter reads
            // only the local field, so a change made directly on the core is not seen here.
            set 
            { 
                _isAppExit = value;
                NorveTor.Instance.IsAppExit = value;
            }
        }

        public BackupJob DefaultBackupJob
        {
            get { return _defaultBackupJob; }
            // The setter only stores the reference; it neither checks list membership nor persists
            // the app setting, which SetDefaultBackupJob does.
            set { _defaultBackupJob = value; }
        }

        /// <summary>
        /// These lists are handed out by reference through the public properties, so callers who
        /// edit them directly skip saving, core registration and the JobListModified event.
        /// </summary>
        private IList<BackupJob> _backupJobList = new List<BackupJob>();
        private IList<RestoreJob> _restoreJobList = new List<RestoreJob>();
        private IList<SyncJob> _syncJobList = new List<SyncJob>();
        /// <summary>
        /// Mobile backup jobs are not passed to the core's AddJob, either in LoadJobs or in
        /// AddMobileBackupJob.
        /// </summary>
        private IList<MobileBackupJob> _mobileBackupJobList = new List<MobileBackupJob>();

        /// <summary>
        /// Reads and writes the .nji job files and the .Error.xml error files used throughout this
        /// class.
        /// </summary>
        private JobLoader _jobLoader = new JobLoader();

        /// <summary>
        /// Subscribes to the core at construction so dialog and running-state notifications reach
        /// UI subscribers as soon as this manager exists.
        /// </summary>
        public UIJobManager()
        {
            INorveTor core = NorveTor.Instance;
            core.ShowDialog += OnShowDialog;
            core.JobRunningStateChanged += OnJobRunningStateChanged;
        }

        /// <summary>
        /// The finalizer removes the same two handlers that Destory removes.
        /// </summary>
        ~UIJobManager()
        {
            INorveTor core = NorveTor.Instance;
            core.ShowDialog -= OnShowDialog;
            core.JobRunningStateChanged -= OnJobRunningStateChanged;
        }

        #region Public Properties
        public IList<BackupJob> BackupJobList
        {
            get { return _backupJobList; }
        }

        public IList<RestoreJob> RetoreJobList
        {
            get { return _restoreJobList; }
        }

        public IList<SyncJob> SyncJobList
        {
            get { return _syncJobList; }
        }

        public IList<MobileBackupJob> MobileBackupJobList
        {
            get { return _mobileBackupJobList; }
        }

        /// <summary>
        /// Re-raises with the original sender and arguments; with no subscriber the notification is
        /// dropped.
        /// </summary>
        private void OnShowDialog(object obj, ShowDialogEventArgs args)
        {
            if (ShowDialog != null)
            {
                ShowDialog(obj, args);
            }
        }

        private void OnJobRunningStateChanged(object sender, Job job)
        {
            if (JobRunningStateChanged != null)
            {
                JobRunningStateChanged(sender, job);
            }
        }

        /// <summary>
        /// Builds a fresh copy on every read, sorts it by creation time ascending and then moves
        /// the default job to index 0; for jobs A, B, C created in that order with C as default,
        /// the result is C, A, B.
        /// </summary>
        public IList<BackupJob> SortedBackupJobList
        {
            get
            {
                IComparer<Job> sortComparator = new SortByCreatedTimeAscending();
                List<BackupJob> sortedList = _backupJobList.ToList<BackupJob>();
                sortedList.Sort(sortComparator);

                // When the default is null or not in the list, the plain time order is returned
                // unchanged.
                if ( sortedList.Contains(_defaultBackupJob) )
                {
                    sortedList.Remove(_defaultBackupJob);
                    sortedList.Insert(0, _defaultBackupJob);
                }

                return sortedList;
            }
        }

        /// <summary>
        /// Same creation-time sort as SortedBackupJobList, but with no default job moved to the
        /// front.
        /// </summary>
        public IList<SyncJob> SortedSyncJobList
        {
            get
            {
                IComparer<Job> sortComparator = new SortByCreatedTimeAscending();
                List<SyncJob> sortedList = _syncJobList.ToList<SyncJob>();
                sortedList.Sort(sortComparator);
                return sortedList;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Appends to the existing lists without clearing them and always returns true, even when
        /// individual files fail to load. The four flags are read only in freemium builds, to skip
        /// or mark backup jobs.
        /// </summary>
        public bool LoadJobs(bool isSupportOnlineJob, bool isSupportWebDav, bool isSupportODD, bool isSupportSnapshot)
        {
            LogManager.DefaultLogger.Debug("==LoadJobs start");
            DirectoryInfo jobFolder = new DirectoryInfo(FolderDefine.SaveJobFolder);
            string filter = "*.nji";

            // An empty value means no default has been stored; the fallback after the loop then
            // picks one.
            string defaultBackupJobID = Utilities.AppSettings.Instance.GetString("DefaultBackupJob", string.Empty);

            Alphaleonis.Win32.Filesystem.FileInfo[] fileInfoList = jobFolder.GetFiles(filter);
            if ( fileInfoList != null )
            {
                foreach (Alphaleonis.Win32.Filesystem.FileInfo fileInfo in fileInfoList)
                {
                    // Each file gets its own try, so one unreadable job file is logged and the
                    // rest still load.
                    try
                    {
                        LogManager.DefaultLogger.DebugFormat("Find one file:{0}", fileInfo.FullName);
                        Job job = _jobLoader.Load(fileInfo.FullName);
                        if (job != null)
                        {
                            // A job with no error file gets an ErrorOK record, so loaded jobs
                            // always carry a non-null Error that SetTempAbortJob and SaveJob can
                            // use directly.
                            job.Error = _jobLoader.LoadError(GetJobErrorFile(job));
                            if (job.Error == null)
                            {
                                job.Error = new global::NorveTor.Error.JobError()
                                {
                                    ErrorCode = global::NorveTor.Error.ErrorCode.ErrorOK
                                };
                            }

                            // A new status object is created on each load, and JobFilePath records
                            // the actual file found rather than a path rebuilt from the ID.
                            job.JobStatus = new JobStatusImpl(job);
                            job.JobFilePath = fileInfo.FullName;

                            switch (job.Type)
                            {
                                case JobType.Backup:
                                    BackupJob backupJob = (job as BackupJob);
                                    // License restrictions apply only in freemium builds; other
                                    // builds load every backup job without marking it.
                                    if (Utilities.AppSettings.Instance.IsFreemiumVersion)    // Freemium
                                    {
                                        if (backupJob.JobTarget == JobTarget.Online)
                                        {
                                            if (isSupportOnlineJob == false)
                                            {
                                                LogManager.DefaultLogger.DebugFormat("License is not support online feature, skip one job:{0}", job);
                                                // Skips to the next file, so an online job under a
                                                // license without online support is added to no list
                                                // and never registered with the core.
                                                continue;
                                            }
                                            else if (backupJob.GetServiceProtocol() == ServiceProtocol.WebDav)
                                            {
                                                job.IsLicenseLimited = !isSupportWebDav;
                                            }
                                        }
                                        else if (backupJob.JobTarget == JobTarget.OpticalDisk)
                                        {
                                            job.IsLicenseLimited = !isSupportODD;
                                        }

                                        // This check runs after the target checks, so for a
                                        // non-copy job its value replaces whatever the online
                                        // WebDav or optical-disk branch set.
                                        if (backupJob.ExtendJobTarget.IsCopyBackup == false)
                                        {
                                            job.IsLicenseLimited = !isSupportSnapshot;
                                        }
                                    }

                                    _backupJobList.Add(job as BackupJob);
                                    NorveTor.Instance.AddJob(job);
                                    // Matching uses exact, case-sensitive equality, while the
                                    // lookups elsewhere in this class compare IDs without regard
                                    // to case.
                                    if (string.IsNullOrEmpty(defaultBackupJobID) == false )
                                    {
                                        if ( job.JobID == defaultBackupJobID )
                                        {
                                            _defaultBackupJob = job as BackupJob;
                                        }
                                    }
                                    break;

                                case JobType.Sync:
                                    _syncJobList.Add(job as SyncJob);
                                    NorveTor.Instance.AddJob(job);
                                    break;

                                // Mobile backup jobs go only into the local list; the core is not
                                // told about them here.
                                case JobType.MobileBackup:
                                    _mobileBackupJobList.Add(job as MobileBackupJob);
                                    break;

                                // Restore jobs and any other type found in the save folder are
                                // loaded and then discarded.
                                default:
                                    break;
                            }

                            LogManager.DefaultLogger.DebugFormat("Load one job:{0}", job);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("Load Job Failed", ex);
                    }
                }
            }

            // When no stored ID matched, the first backup job in file enumeration order becomes
            // the default and its ID is written back to settings.
            if (_defaultBackupJob == null && _backupJobList.Count > 0)
            {
                _defaultBackupJob = _backupJobList[0];
                Utilities.AppSettings.Instance.SetSetting("DefaultBackupJob", _defaultBackupJob.JobID);
            }

            LogManager.DefaultLogger.Debug("==LoadJobs end");
            return true;
        }
        #endregion

        #region Job Services/Methods
        public Job RunningJob
        {
            get
            {
                // Read live from the core on every access; nothing is cached here.
                return NorveTor.Instance.RunningJob;
            }
        }

        /// <summary>
        /// A call with only a job binds to this overload, because C# prefers the candidate that
        /// needs no default argument filled in; the overload below is used only when an action is
        /// passed.
        /// </summary>
        public ErrorCode ForceStart( Models.Job job )
        {
            NorveTor.Instance.ForceStart(job);

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// The action runs after the core's ForceStart returns, and ErrorOK is returned whatever
        /// the core did.
        /// </summary>
        public ErrorCode ForceStart(Models.Job job, Action action = null)
        {
            NorveTor.Instance.ForceStart(job);

            if (action != null)
            {
                action();
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Sets the cached IsShutdownAutomatically setting to false before asking the core to stop,
        /// then runs the optional action.
        /// </summary>
        public ErrorCode ForceStop( Job job, Action action = null)
        {
            Utilities.AppSettings.Instance.SetCachedSetting("IsShutdownAutomatically", false);

            NorveTor.Instance.ForceStop(job);

            if ( action != null )
            {
                action();
            }

            return ErrorCode.ErrorOK;
        }

        public ErrorCode ForceStopRunningJob(Action action = null)
        {
            // When nothing is running this returns ErrorOK without calling ForceStop, so the
            // IsShutdownAutomatically setting is left untouched.
            if ( RunningJob != null)
            {
                return this.ForceStop(RunningJob, action);
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Returns false for a null job; otherwise the result is SaveJob's, which is also false for
        /// a job already flagged IsDeleted.
        /// </summary>
        public bool SetTempAbortJob( Job job)
        {
            LogManager.DefaultLogger.DebugFormat("==SetTempAbortJob , Job:{0}", job);

            if (job == null)
            {
                return false;
            }

            // Assumes job.Error is set, as LoadJobs guarantees for loaded jobs.
            job.Error.ErrorCode = ErrorCode.TempAbortForOtherJob;

            return SaveJob(job);
        }

        public bool SetDefaultBackupJob(BackupJob defaultJob)
        {
            LogManager.DefaultLogger.DebugFormat("==SetDefaultJob , Job:{0}", defaultJob);

            // Null is allowed and clears the default; a non-null job must already be in the backup
            // list, matched by List.Contains.
            if (defaultJob != null && false == _backupJobList.Contains(defaultJob))
            {
                return false;
            }

            // Re-selecting the current default returns true without rewriting the setting.
            if (_defaultBackupJob != null && object.ReferenceEquals(defaultJob, _defaultBackupJob))
            {
                return true;
            }

            DefaultBackupJob = defaultJob;

            // An empty string is stored when the default is cleared, which LoadJobs then reads as
            // having no default.
            Utilities.AppSettings.Instance.SetSetting("DefaultBackupJob", 
                DefaultBackupJob != null ? _defaultBackupJob.JobID : string.Empty);

            return true;
        }

        public ErrorCode AddBackupJob(BackupJob bkJob)
        {
            // The job is added to the list and core only when the save succeeds; a failed save
            // returns Failed.
            if (SaveJob(bkJob) == true)
            {
                _backupJobList.Add(bkJob);

                // The first backup job added while no default exists becomes the default and is
                // persisted right away.
                if (_defaultBackupJob == null && _backupJobList.Count > 0)
                {
                    DefaultBackupJob = _backupJobList[0];
                    Utilities.AppSettings.Instance.SetSetting("DefaultBackupJob", _defaultBackupJob.JobID);
                }

                // The status object is created only when absent, so a job passed in with a status
                // keeps it.
                if (bkJob.JobStatus == null)
                {
                    bkJob.JobStatus = new JobStatusImpl(bkJob);
                }
                NorveTor.Instance.AddJob(bkJob);

                if ( this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Add, bkJob.JobID) { AttachedJob = bkJob });
                }
            }
            else
            {
                return ErrorCode.Failed;
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Finds the stored job by case-insensitive ID and returns ErrorOK whether or not a match
        /// was found, so callers cannot tell the two cases apart.
        /// </summary>
        public ErrorCode DeleteBackupJob(BackupJob bkJob)
        {
            BackupJob deletingJob = null;

            foreach (BackupJob item in _backupJobList)
            {
                if (string.Compare(bkJob.JobID, item.JobID, true) == 0)
                {
                    deletingJob = item;
                    break;
                }
            }

            if (null != deletingJob)
            {
                // The flag goes on the passed object, and file names come from its type and ID,
                // while list and core removal use the stored instance found above.
                bkJob.IsDeleted = true;

                string fileName = GetJobFile(bkJob);
                string errorFileName = GetJobErrorFile(bkJob);
                _jobLoader.Delete(fileName);
                JobSetting.Delete(bkJob.JobID);
                _jobLoader.DeleteError(errorFileName);

                _backupJobList.Remove(deletingJob);

                // Removes every file in the database folder whose name contains this job's ID.
                DeleteDatabaseFile(bkJob);

                NorveTor.Instance.RemoveJob(deletingJob);

                // The reference check is against the passed object; if it was the default, the
                // first remaining job in list order takes over, or null when the list is empty,
                // and the app setting is not written here.
                if (object.ReferenceEquals(DefaultBackupJob, bkJob))
                {
                    if (_backupJobList.Count > 0)
                    {
                        DefaultBackupJob = _backupJobList[0];
                    }
                    else
                    {
                        DefaultBackupJob = null;
                    }
                }

                if (this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Remove, bkJob.JobID));
                }
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Like AddBackupJob but with no default-job handling, and the job is registered with the
        /// core before it is added to the sync list.
        /// </summary>
        public ErrorCode AddSyncJob(SyncJob syncJob)
        {
            if (SaveJob(syncJob) == true)
            {
                if ( syncJob.JobStatus == null )
                {
                    syncJob.JobStatus = new JobStatusImpl(syncJob);
                }
                NorveTor.Instance.AddJob(syncJob);

                _syncJobList.Add(syncJob);

                if (this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Add, syncJob.JobID) { AttachedJob = syncJob });
                }
            }
            else
            {
                return ErrorCode.Failed;
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Saves and lists the job and raises the Add event; unlike the backup and sync adds, it
        /// does not register the job with the core.
        /// </summary>
        public ErrorCode AddMobileBackupJob(MobileBackupJob mbJob)
        {
            if (SaveJob(mbJob) == true)
            {
                _mobileBackupJobList.Add(mbJob);

                if (mbJob.JobStatus == null)
                {
                    mbJob.JobStatus = new JobStatusImpl(mbJob);
                }

                if (this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Add, mbJob.JobID) { AttachedJob = mbJob });
                }
            }
            else
            {
                return ErrorCode.Failed;
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Same delete order as DeleteBackupJob, without database-file or default-job handling.
        /// </summary>
        public ErrorCode DeleteMobileBackupJob(MobileBackupJob mbJob)
        {
            MobileBackupJob deletingJob = null;

            foreach (MobileBackupJob item in _mobileBackupJobList)
            {
                if (string.Compare(mbJob.JobID, item.JobID, true) == 0)
                {
                    deletingJob = item;
                    break;
                }
            }

            if (null != deletingJob)
            {
                mbJob.IsDeleted = true;

                string fileName = GetJobFile(mbJob);
                string errorFileName = GetJobErrorFile(mbJob);
                _jobLoader.Delete(fileName);
                JobSetting.Delete(mbJob.JobID);
                _jobLoader.DeleteError(errorFileName);

                _mobileBackupJobList.Remove(deletingJob);

                NorveTor.Instance.RemoveJob(deletingJob);

                if (this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Remove, mbJob.JobID));
                }
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Only sync and backup lists are searched, so mobile backup and restore jobs always report
        /// as not existing.
        /// </summary>
        public bool IsJobExisted(Job job)
        {
            return GetSameJobWithJobID(job.JobID) != null;
        }

        /// <summary>
        /// Case-insensitive ID match that looks in sync jobs first and then backup jobs, returning
        /// the first hit or null.
        /// </summary>
        public Job GetSameJobWithJobID(string jobID)
        {
            Job existingJob = null;

            foreach (SyncJob item in _syncJobList)
            {
                if (string.Compare(item.JobID, jobID, true) == 0)
                {
                    existingJob = item;
                    break;
                }
            }

            if (null == existingJob)
            {
                foreach (BackupJob job in _backupJobList)
                {
                    if (string.Compare(job.JobID, jobID, true) == 0)
                    {
                        existingJob = job;
                        break;
                    }
                }
            }

            return existingJob;
        }

        public ErrorCode DeleteSyncJob(SyncJob syncJob)
        {
            SyncJob deletingJob = null;

            foreach (SyncJob item in _syncJobList)
            {
                if (string.Compare(syncJob.JobID, item.JobID, true) == 0)
                {
                    deletingJob = item;
                    break;
                }
            }

            if (null != deletingJob)
            {
                syncJob.IsDeleted = true;

                string fileName = GetJobFile(syncJob);
                string errorFileName = GetJobErrorFile(syncJob);
                _jobLoader.Delete(fileName);
                JobSetting.Delete(syncJob.JobID);
                _jobLoader.DeleteError(errorFileName);

                _syncJobList.Remove(deletingJob);

                NorveTor.Instance.RemoveJob(deletingJob);

                if (this.JobListModified != null)
                {
                    this.JobListModified(this, new JobListModifiedEventArgs(JobListModifiedEventArgs.ModifyType.Remove, syncJob.JobID));
                }
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Does not save a file or add to the restore list; it only ensures a status object and
        /// registers the job with the core.
        /// </summary>
        public ErrorCode AddRestoreJob(RestoreJob retoreJob)
        {
            if (retoreJob.JobStatus == null)
            {
                retoreJob.JobStatus = new JobStatusImpl(retoreJob);
            }
            NorveTor.Instance.AddJob(retoreJob);

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Acts only on a job found by case-insensitive ID in _restoreJobList; files are deleted
        /// from the restore folder by way of GetJobFile and GetJobErrorFile, and no event is
        /// raised.
        /// </summary>
        public ErrorCode DeleteRestoreJob(RestoreJob restoreJob)
        {
            RestoreJob deletingJob = null;

            foreach (RestoreJob item in _restoreJobList)
            {
                if (string.Compare(restoreJob.JobID, item.JobID, true) == 0)
                {
                    deletingJob = item;
                    break;
                }
            }

            if (null != deletingJob)
            {
                restoreJob.IsDeleted = true;

                string fileName = GetJobFile(restoreJob);
                string errorFileName = GetJobErrorFile(restoreJob);
                _jobLoader.Delete(fileName);
                JobSetting.Delete(restoreJob.JobID);
                _jobLoader.DeleteError(errorFileName);
                _restoreJobList.Remove(deletingJob);

                NorveTor.Instance.RemoveJob(deletingJob);
            }

            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Saves first; returns false if that fails. A backup or sync job not yet in its list goes
        /// through AddBackupJob or AddSyncJob, which save again, register it and raise Add; every
        /// other case is handed to the core's UpdateJob.
        /// </summary>
        public bool UpdateJob(Job job)
        {
            bool bReturn = false;

            if (SaveJob(job) == true)
            {
                if ( job.JobStatus == null)
                {
                    job.JobStatus = new JobStatusImpl(job);
                }

                bool bJobAdded = false;

                switch (job.Type)
                {
                    case JobType.Backup:
                        BackupJob bkJob = job as BackupJob;
                        if ( _backupJobList.Contains(bkJob) == false )
                        {
                            ErrorCode errorCode = AddBackupJob(bkJob);
                            bJobAdded = true;
                            if ( errorCode == ErrorCode.ErrorOK)
                            {
                                bReturn = true;
                            }
                        }
                        break;

                    case JobType.Sync:
                        SyncJob syncJob = job as SyncJob;
                        if ( _syncJobList.Contains(syncJob) == false )
                        {
                            ErrorCode errorCode = AddSyncJob(syncJob);
                            bJobAdded = true;
                            if (errorCode == ErrorCode.ErrorOK)
                            {
                                bReturn = true;
                            }
                        }
                        break;

                    default:
                        break;
                }

                // For a new sync job, AddSyncJob's result decides the return value and the core's
                // UpdateJob is not called.
                if ( bJobAdded == false )
                {
                    bReturn = NorveTor.Instance.UpdateJob(job);
                }
            }

            return bReturn;
        }

        /// <summary>
        /// The flag is set in memory before saving, and &amp;&amp; skips the core's Active call
        /// when the save fails, leaving the flag true in memory only.
        /// </summary>
        public bool ActiveJob(Job job)
        {
            job.IsActived = true;

            return SaveJob(job) && NorveTor.Instance.Active(job);
        }

        /// <summary>
        /// Unsubscribes before destroying the core, so no forwarded event reaches UI subscribers
        /// during teardown.
        /// </summary>
        public void Destory()
        {
            INorveTor core = NorveTor.Instance;
            core.ShowDialog -= OnShowDialog;
            core.JobRunningStateChanged -= OnJobRunningStateChanged;
            core.Destory();
        }

        /// <summary>
        /// Mirror of ActiveJob: the flag is cleared in memory, and the core's Deactive is called
        /// only after a successful save.
        /// </summary>
        public bool DeactiveJob(Job job)
        {
            job.IsActived = false;

            return SaveJob(job) == true && NorveTor.Instance.Deactive(job);
        }
        #endregion

        #region Job File Methods
        /// <summary>
        /// Refuses deleted jobs, writes the job file, fills JobFilePath only when it is empty, and
        /// writes or deletes the error file. The return value reflects only the job-file save.
        /// </summary>
        public bool SaveJob(Job job)
        {
            if (job.IsDeleted)
            {
                LogHelper.UILogger.DebugFormat("SaveJob, Job already has IsDeleted flag, cannot be save. Job={0}", job);
                return false;
            }

            bool bReturn = _jobLoader.Save(job, GetJobFile(job));

            if (string.IsNullOrEmpty(job.JobFilePath))
            {
                job.JobFilePath = GetJobFile(job);
            }
            if (job.Error != null)
            {
                _jobLoader.SaveError(job.Error, GetJobErrorFile(job));
            }
            else
            {
                _jobLoader.DeleteError(GetJobErrorFile(job));
            }

            return bReturn;
        }

        /// <summary>
        /// Backup, mobile backup and sync jobs are stored as ID plus ".nji" in the save folder and
        /// restore jobs in the restore folder; any other type yields an empty string.
        /// </summary>
        string GetJobFile(Job job)
        {
            string jobFile = string.Empty;

            switch (job.Type)
            {
                case JobType.Backup:
                case JobType.MobileBackup:
                    jobFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".nji");
                    break;

                case JobType.Restore:
                    jobFile = Path.Combine(FolderDefine.RestoreJobFolder, job.JobID + ".nji");
                    break;

                case JobType.Sync:
                    jobFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".nji");
                    break;

                default:
                    break;
            }

            return jobFile;
        }

        /// <summary>
        /// Same folder choice as GetJobFile, with ".Error.xml" appended to the job ID instead.
        /// </summary>
        string GetJobErrorFile(Job job)
        {
            string jobErrorFile = string.Empty;

            switch (job.Type)
            {
                case JobType.Backup:
                case JobType.MobileBackup:
                    jobErrorFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".Error.xml");
                    break;

                case JobType.Restore:
                    jobErrorFile = Path.Combine(FolderDefine.RestoreJobFolder, job.JobID + ".Error.xml");
                    break;

                case JobType.Sync:
                    jobErrorFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".Error.xml");
                    break;

                default:
                    break;
            }

            return jobErrorFile;
        }

        /// <summary>
        /// Builds a job name from a resource format whose {0} takes a number, checked by exact
        /// JobName match against backup and sync jobs. A null job returns the literal "{0}".
        /// </summary>
        public string GetUniqueJobName( Job job )
        {
            string uniqueJobNameFormat = "{0}";

            if (job == null)
            {
                return uniqueJobNameFormat;
            }

            switch (job.Type)
            {
                case JobType.Backup:
                    BackupJob backupJob = job as BackupJob;
                    if ( backupJob != null)
                    {
                        if ( backupJob.JobTarget == JobTarget.Online)
                        {
                            uniqueJobNameFormat = Utilities.Common.ResourceProvider.LoadString("IDS_BACKUP_DEFAULT_JOB_NAME_ONLINE");
                        }
                        else if (backupJob.ExtendJobTarget.IsCopyBackup)
                        {
                            uniqueJobNameFormat = Utilities.Common.ResourceProvider.LoadString("IDS_BACKUP_DEFAULT_JOB_NAME_COPY");
                        }
                        else
                        {
                            uniqueJobNameFormat = Utilities.Common.ResourceProvider.LoadString("IDS_BACKUP_DEFAULT_JOB_NAME_SNAPSHOT");
                        }
                    }
                    break;

                case JobType.Sync:
                    uniqueJobNameFormat = Utilities.Common.ResourceProvider.LoadString("IDS_DEFAULT_JOB_NAME_SYNC");
                    break;

                default:
                    uniqueJobNameFormat = "{0}";
                    break;
            }

            var allJobs = new List<Job>();
            allJobs.AddRange(_backupJobList);
            allJobs.AddRange(_syncJobList);

            string uniqueJobName = null;

            // The first candidate fills {0} with an empty string and trims it, so for a format
            // like "Backup {0}" the candidates are "Backup", "Backup 2", "Backup 3", and so on.
            string jobFileName = string.Format(uniqueJobNameFormat, "").Trim();
            int defaultSuffixNumber = 2;
            // A suffix is checked only on the pass after it is formed and the condition is tested
            // after incrementing, so the last suffix checked is 99997; if every candidate is taken
            // the result stays null.
            do
            {
                if (allJobs.Exists(Item => { return Item.JobName == jobFileName; }) == false)
                {
                    uniqueJobName = jobFileName;
                    break;
                }

                jobFileName = string.Format(uniqueJobNameFormat, defaultSuffixNumber);
                defaultSuffixNumber++;
            } while (defaultSuffixNumber < 99999);

            return uniqueJobName;
        }

        /// <summary>
        /// Returns without action for a null job or an empty ID, since an empty ID would match
        /// every file name.
        /// </summary>
        public void DeleteDatabaseFile(BackupJob bkJob)
        {
            if (bkJob == null || string.IsNullOrEmpty(bkJob.JobID) )
            {
                return;
            }

            LogManager.DefaultLogger.DebugFormat("DeleteAllRestorePoint, Job:{0}", bkJob);

            var dirInfo = new DirectoryInfo(FolderDefine.DatabaseFolder);

            Alphaleonis.Win32.Filesystem.FileInfo[] pointPathList = dirInfo.GetFiles();
            if (pointPathList != null)
            {
                foreach (Alphaleonis.Win32.Filesystem.FileInfo pointPath in pointPathList)
                {
                    try
                    {
                        // A case-insensitive substring match: any file whose name contains the ID
                        // is deleted, each in its own try so one failure does not stop the rest.
                        if ( pointPath.Name.IndexOf(bkJob.JobID, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogManager.DefaultLogger.DebugFormat("Find database file, delete it, Path:{0}", pointPath.FullName);
                            File.Delete(pointPath.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("delete database file Failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every online backup job for the given target, limited to the matching account
        /// email unless ignoreEmail is true. The lock on this instance keeps it from running
        /// alongside DeleteAllWebDavOnlineJobs on the same instance.
        /// </summary>
        public void DeleteAllOnlineJobs(OnlineTarget target, string email, bool ignoreEmail)
        {
            lock (this)
            {
                var localBackupJobList = DataManager.UIJobManagerInstance.BackupJobList;
                if (localBackupJobList == null)
                {
                    return;
                }

                // Iterates over a copy because DeleteBackupJob removes entries from the live list,
                // which would break enumeration of the list itself.
                foreach (var backupJob in localBackupJobList.ToList())
                {
                    if (backupJob.JobTarget == JobTarget.Online && backupJob.ExtendJobTarget.OnlineTarget == target)
                    {
                        // The email comparison is case-sensitive; with ignoreEmail set, every
                        // online job for the target is deleted.
                        if (ignoreEmail || string.Compare(email, backupJob.Option.OnlineUserEmail) == 0)
                        {
                            ErrorCode errorCode = DataManager.UIJobManagerInstance.DeleteBackupJob(backupJob);
                            // DeleteBackupJob in this class always returns ErrorOK, so restore
                            // points are deleted for every matched job.
                            if (errorCode == ErrorCode.ErrorOK)
                            {
                                DataManager.RestorePointManager.DeleteAllRestorePoint(backupJob);
                            }
                            LogHelper.UILogger.InfoFormat("========DeleteBackupJob:{0}, ErrorCode={1}", backupJob, errorCode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same removal as DeleteAllOnlineJobs, but jobs are matched by service host and user name
        /// instead of email.
        /// </summary>
        public void DeleteAllWebDavOnlineJobs(OnlineTarget target, string host, string userName)
        {
            lock (this)
            {
                var localBackupJobList = DataManager.UIJobManagerInstance.BackupJobList;
                if (localBackupJobList == null)
                {
                    return;
                }

                foreach (var backupJob in localBackupJobList.ToList())
                {
                    if (backupJob.JobTarget == JobTarget.Online && backupJob.ExtendJobTarget.OnlineTarget == target)
                    {
                        // Both comparisons ignore case, and ?. yields null when OnlineServiceInfo
                        // is missing; since string.Compare treats two nulls as equal, a null host
                        // and user name match jobs that have no service info.
                        if (string.Compare(host, backupJob.ExtendJobTarget.OnlineServiceInfo?.Host, true) == 0)
                        {
                            if (string.Compare(userName, backupJob.ExtendJobTarget.OnlineServiceInfo?.UserName, true) == 0)
                            {
                                ErrorCode errorCode = DataManager.UIJobManagerInstance.DeleteBackupJob(backupJob);
                                if (errorCode == ErrorCode.ErrorOK)
                                {
                                    DataManager.RestorePointManager.DeleteAllRestorePoint(backupJob);
                                }
                                LogHelper.UILogger.InfoFormat("========DeleteBackupJob:{0}, ErrorCode={1}", backupJob, errorCode);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
