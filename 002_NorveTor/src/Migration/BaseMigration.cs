/*
 * Reads job definitions saved by an earlier release through the engine's job-data objects and
 * turns them into the current job models, each wrapped in a MigratedJob. The three public parse
 * methods differ only in which loader class they ask for. All of them go through
 * InternalParseOldJob, which loads the data, picks the job kind from the stored backup type and
 * copies the common fields. It then hands off to FillSync, FillBackup or FillDriveBackup, and
 * finally to FillSchedule with the schedule option that step produced. A failed parse yields null
 * rather than an exception, and every engine collection opened on the normal path is released once
 * it has been read. The class also builds the lists of folders where earlier data lives, and the
 * internal helpers read single nodes of a file-backup item tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Utilities.Common;
using NLogger = BackItUp.NLogger;

namespace NorveTor.Migration
{
    /// <summary>
    /// Subclasses supply Migrate and share the migration context and cancel flag held here. The
    /// parsing and folder helpers are static, so callers can use them without an instance.
    /// </summary>
    public abstract class BaseMigration
    {
        /// <summary>
        /// A relative path. GetOldAppDataFolder appends it to the company data folder and never
        /// uses it on its own.
        /// </summary>
        protected const string OLD_JOB_FILES_PATH = @"Ellemex 15\Ellemex BackItUp\Files";

        /// <summary>
        /// Each subclass implements this, and the meaning of the returned bool is defined there.
        /// </summary>
        public abstract bool Migrate();

        /// <summary>
        /// Only Cancel sets this, and only to true. Nothing in this class clears or reads it, so a
        /// subclass that loops inside Migrate has to test it between steps itself if cancelling is
        /// to stop work early.
        /// </summary>
        protected bool _isCancel = false;

        /// <summary>
        /// Set by the constructor and still publicly settable afterwards. The constructor does not
        /// check it, so it may hold null.
        /// </summary>
        public JobMigrationContent MigrationContent { get; set; }

        /// <summary>
        /// Only combines the two parts; it does not check whether the folder exists on disk.
        /// </summary>
        public static string GetOldAppDataFolder()
        {
            return Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.CompanyDataFolder, OLD_JOB_FILES_PATH);
        }

        /// <summary>
        /// Builds a new list on every call with five subfolders of the previous-version data
        /// folder, in a fixed order: Cloud, Database, Jobs, JobSetting, RestorePoint. Callers may
        /// change the returned list without affecting later calls. The paths are only composed, not
        /// checked.
        /// </summary>
        public static IList<string> GetPriviousVersionAppDataFolders()
        {
            List<string> folders = new List<string>();
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.PriviousVersionDataFolder, "Cloud"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.PriviousVersionDataFolder, "Database"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.PriviousVersionDataFolder, "Jobs"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.PriviousVersionDataFolder, "JobSetting"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.PriviousVersionDataFolder, "RestorePoint"));
            return folders;
        }


        /// <summary>
        /// Like GetPriviousVersionAppDataFolders, but rooted at the company data folder plus the
        /// product name, and with four entries: there is no Cloud folder in this list.
        /// </summary>
        public static IList<string> GetOldAppDataFolders()
        {
            List<string> folders = new List<string>();
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.CompanyDataFolder, FolderDefine.ProductName, "Database"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.CompanyDataFolder, FolderDefine.ProductName, "Jobs"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.CompanyDataFolder, FolderDefine.ProductName, "JobSetting"));
            folders.Add(Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.CompanyDataFolder, FolderDefine.ProductName, "RestorePoint"));
            return folders;
        }

        /// <summary>
        /// Stores the content as given. The class itself does no work with it.
        /// </summary>
        public BaseMigration(JobMigrationContent content)
        {
            MigrationContent = content;
        }

        /// <summary>
        /// Only raises the flag and always returns true. Whatever is stopped depends on how the
        /// subclass's Migrate checks _isCancel.
        /// </summary>
        public bool Cancel()
        {
            _isCancel = true;
            return true;
        }

        /// <summary>
        /// Loads with the drive-backup loader (isDrive true, isOldFormat false). The backup type
        /// stored in the file still decides which job kind comes back.
        /// </summary>
        public static MigratedJob ParseDriveBackupJob(NBEngineLib.READ_DATA_TYPES types, string jobPath, bool readTree)
        {
            return InternalParseOldJob(types, jobPath, readTree, false, true);
        }

        /// <summary>
        /// Loads with the old-format loader. In InternalParseOldJob the isOldFormat flag is tested
        /// before isDrive, so it wins if both are set; the three wrappers never pass both.
        /// </summary>
        public static MigratedJob ParseOldDataJob(NBEngineLib.READ_DATA_TYPES types, string jobPath, bool readTree)
        {
            return InternalParseOldJob(types, jobPath, readTree, true, false);
        }

        /// <summary>
        /// The default path, using the plain job-data loader. It returns null if loading fails or
        /// the stored backup type is not one of the mapped kinds.
        /// </summary>
        public static MigratedJob ParseOldJob(NBEngineLib.READ_DATA_TYPES types, string jobPath, bool readTree)
        {
            return InternalParseOldJob(types, jobPath, readTree, false, false);
        }

        /// <summary>
        /// Returns null in three cases: the load does not report success, the backup type is not
        /// mapped, or any step throws, which is caught and logged. Otherwise it returns a
        /// MigratedJob marked valid, holding both the built job and the loaded jobData. The order
        /// matters. The job kind must exist before the Fill methods cast it, FillSchedule needs the
        /// option object that the Fill step exposes, and the optical-disk override must come after
        /// FillSchedule so it is not overwritten.
        /// </summary>
        private static MigratedJob InternalParseOldJob(NBEngineLib.READ_DATA_TYPES types, string jobPath, bool readTree, bool isOldFormat, bool isDrive)
        {
            NorveTor.Models.Job job = null;
            NBEngineLib.IJobData jobData = null;
            MigratedJob migratedJob = null;
            try
            {
                // Starts as a failure code. Each branch below overwrites it with the loader's own
                // result before it is tested.
                var errorCode = NBEngineLib.NB_ERROR_CODE.EC_FAILED;

                if (isOldFormat)
                {
                    jobData = new NBEngineLib.OldJobData();
                    errorCode = jobData.Load(types, jobPath, false, readTree);
                }
                else if (isDrive)
                {
                    jobData = new NBEngineLib.DriveJobData();
                    errorCode = jobData.Load(types, jobPath, false, readTree);
                }
                else
                {
                    jobData = new NBEngineLib.JobData();
                    errorCode = jobData.Load(types, jobPath, false, readTree);
                }

                // Logged before the check, so failed loads also leave their code in the debug log.
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob errorCode={0}", errorCode);
                // migratedJob is still null at this point, so any code other than success returns
                // null to the caller.
                if (errorCode != NBEngineLib.NB_ERROR_CODE.EC_SUCCESS)
                {
                    return migratedJob;
                }

                NorveTor.Models.JobScheduleOption scheduleOption = null;

                // Four file-backup variants all become a Backup job and two drive variants become
                // DriveBackup. Any other stored type returns null, so unsupported jobs are skipped
                // quietly instead of being logged as errors.
                var backupType = (NBEngineLib.NBBackupType)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPTYPE);
                if (backupType == NBEngineLib.NBBackupType.eFileSync)
                {
                    job = NorveTor.Models.Job.CreateNewJob(NorveTor.Models.JobType.Sync);
                }
                else if (backupType == NBEngineLib.NBBackupType.eFileNormalBackup ||
                    backupType == NBEngineLib.NBBackupType.eFileIncrementalBackup ||
                    backupType == NBEngineLib.NBBackupType.eFileUpdateBackup ||
                    backupType == NBEngineLib.NBBackupType.eFileDifferentialBackup)
                {
                    job = NorveTor.Models.Job.CreateNewJob(NorveTor.Models.JobType.Backup);
                }
                else if (backupType == NBEngineLib.NBBackupType.eDriveNormalBackup ||
                    backupType == NBEngineLib.NBBackupType.eDriveIncrementalBackup)
                {
                    job = NorveTor.Models.Job.CreateNewJob(NorveTor.Models.JobType.DriveBackup);
                }
                else
                {
                    return migratedJob;
                }

                // Marks the job as imported and records the stored version number. The cast to int
                // throws if the property is not an int, and the outer catch then turns the whole
                // parse into null.
                job.IsOldFormatVersion = true;
                job.OldVersionNumber = (int)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_VERSION);
                // The display name is preferred. A null or empty display name falls back to the
                // stored backup name.
                job.JobName = (string)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_DISPLAY_NAME);

                if (string.IsNullOrEmpty(job.JobName))
                {
                    job.JobName = (string)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPNAME);
                }
                // The ID comes from the job-name property and falls back to the stored GUID when
                // that is null or empty.
                job.JobID = (string)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBNAME);
                if (string.IsNullOrEmpty(job.JobID))
                {
                    job.JobID = (string)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBGUID);
                }
                job.OldDescription = (string)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_DESCRIPTION);

                object objVal = null;
                // DateTime.MinValue stands for "not found". Any error while reading the backup
                // date is swallowed, leaving MinValue, which then triggers the fallback below.
                job.LastRunTime = DateTime.MinValue;
                try
                {
                    objVal = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPDATE);
                    if (objVal != null)
                    {
                        job.LastRunTime = (DateTime)objVal;
                    }
                }
                catch
                {
                }
                // The fallback read of the executed date sits outside any inner try, so an
                // exception here reaches the outer catch and fails the whole parse.
                if (job.LastRunTime == DateTime.MinValue)
                {
                    objVal = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBEXECUTEDDATE);
                    if (objVal != null)
                    {
                        job.LastRunTime = (DateTime)objVal;
                    }
                }
                // If the created-date read fails for any reason, the empty catch leaves
                // CreatedTime at MinValue and parsing continues.
                job.CreatedTime = DateTime.MinValue;
                try
                {
                    objVal = (DateTime)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBCREATEDDATE);
                    if (objVal != null)
                    {
                        job.CreatedTime = (DateTime)objVal;
                    }
                }
                catch
                {
                }

                // These debug lines record the common fields gathered so far, before the
                // type-specific fill runs.
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob OldVersionNumber={0}", job.OldVersionNumber);
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob JobName={0}", job.JobName);
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob JobID={0}", job.JobID);
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob CreatedTime={0}", job.CreatedTime);
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob LastRunTime={0}", job.LastRunTime);
                NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob OldDescription={0}", job.OldDescription);

                // A direct cast: a null or non-bool value throws, and the outer catch makes the
                // whole result null.
                job.IsActived = (bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_IS_ENABLED);

                // Each branch casts the job to the subclass it expects. The drive-backup branch
                // sets no scheduleOption, so FillSchedule below returns at its null check and
                // drive jobs keep their default schedule.
                if (job.Type == NorveTor.Models.JobType.Sync)
                {
                    FillSync(job as NorveTor.Models.SyncJob, jobData);
                    scheduleOption = (job as NorveTor.Models.SyncJob).JobScheduleOption;
                }
                else if (job.Type == NorveTor.Models.JobType.DriveBackup)
                {
                    FillDriveBackup(job as NorveTor.Models.DriveBackupJob, jobData);
                }
                else
                {
                    FillBackup(job as NorveTor.Models.BackupJob, jobData);
                    scheduleOption = (job as NorveTor.Models.BackupJob).JobScheduleOption;
                }

                // Runs after the Fill step because it writes into the JobScheduleOption that
                // belongs to the job just filled.
                FillSchedule(scheduleOption, jobData);
                // Optical-disk backups are forced to a manual schedule whatever schedule was read.
                // This only works because it runs after FillSchedule; placed earlier, FillSchedule
                // would overwrite it.
                if (job.Type == NorveTor.Models.JobType.Backup)
                {
                    NorveTor.Models.BackupJob backupJob = job as NorveTor.Models.BackupJob;
                    if (backupJob != null && backupJob.JobTarget == NorveTor.Models.JobTarget.OpticalDisk
                        && backupJob.JobScheduleOption.ScheduleType != NorveTor.Models.JobScheduleType.Manualy)
                    {
                        backupJob.JobScheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Manualy;
                    }
                }

                // Reached only when every step above has finished without throwing. IsBackupJob is
                // true only for file backups, and false for both sync and drive-backup jobs.
                migratedJob = new MigratedJob();
                migratedJob.IsValidJob = true;
                migratedJob.IsBackupJob = job.Type == NorveTor.Models.JobType.Backup;
                migratedJob.Job = job;
                // The loaded engine object travels with the result and is not released here, so
                // the caller holding the MigratedJob owns it from now on.
                migratedJob.JobData = jobData;
            }
            catch (Exception ex)
            {
                // Any exception, including a cast failure on a property value, is logged here and
                // the method returns null.
                NLogger.LogManager.DefaultLogger.Error("ParseOldJob Failed", ex);
            }
            return migratedJob;
        }

        /// <summary>
        /// Does nothing when either argument is null. It maps the stored sync direction and keeps
        /// only the first path of the source and target collections as the left and right paths.
        /// </summary>
        private static void FillSync(NorveTor.Models.SyncJob job, NBEngineLib.IJobData jobData)
        {
            if (job == null || jobData == null)
                return;
            var syncType = (NBEngineLib.NBSyncType)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_SYNCTYPE);
            // Set before the switch so that an unrecognised sync type still ends up as two-way
            // sync.
            job.SyncOption.SyncType = NorveTor.Models.SyncType.SyncBothSide;

            switch (syncType)
            {
                case NBEngineLib.NBSyncType.eNBSyncSynchronize:
                    job.SyncOption.SyncType = NorveTor.Models.SyncType.SyncBothSide;
                    break;
                case NBEngineLib.NBSyncType.eNBSyncContribute:
                    job.SyncOption.SyncType = NorveTor.Models.SyncType.LeftToRight;
                    break;
                case NBEngineLib.NBSyncType.eNBSyncReverseContribute:
                    job.SyncOption.SyncType = NorveTor.Models.SyncType.RightToLeft;
                    break;
            }
            // Each collection is released right after its first path is taken. The same variable
            // is then reused for the target collection.
            NBEngineLib.INBCollection srcList = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_SOURCE_IPATHLISTITEM) as NBEngineLib.INBCollection;
            job.LeftPath = NorveTor.Migration.PathListItemWrapper.FirstPath(srcList);
            NBEngineLib.ComObject.Release(srcList);
            srcList = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_TARGET_IPATHLISTITEM) as NBEngineLib.INBCollection;
            job.RightPath = NorveTor.Migration.PathListItemWrapper.FirstPath(srcList);
            NBEngineLib.ComObject.Release(srcList);
        }

        /// <summary>
        /// Fills a file-backup job from the stored source and target path lists, target medium,
        /// compression and encryption settings. If the path lists are unusable or the medium is
        /// unknown, it returns early and the job keeps its defaults for everything not yet set.
        /// </summary>
        private static void FillBackup(NorveTor.Models.BackupJob job, NBEngineLib.IJobData jobData)
        {
            if (job == null || jobData == null)
                return;
            var sourcePaths = new List<PathListItemWrapper>();
            var coll = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_SOURCE_IPATHLISTITEM) as NBEngineLib.INBCollection;
            // A missing collection is skipped. An empty one skips the conversion but is still
            // released.
            if (coll != null)
            {
                if (coll.GetCount() > 0)
                {
                    NBCollectionWrapper.ConvertAll<NBEngineLib.IPathListItem, PathListItemWrapper>(coll, sourcePaths, PathListItemWrapper.Converter);
                }
                NBEngineLib.ComObject.Release(coll);
                coll = null;
            }

            var targetPaths = new List<PathListItemWrapper>();
            coll = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_TARGET_IPATHLISTITEM) as NBEngineLib.INBCollection;
            if (coll != null)
            {
                if (coll.GetCount() > 0)
                {
                    NBCollectionWrapper.ConvertAll<NBEngineLib.IPathListItem, PathListItemWrapper>(coll, targetPaths, PathListItemWrapper.Converter);
                }
                NBEngineLib.ComObject.Release(coll);
                coll = null;
            }

            // Needs at least one source entry and a first target entry with at least one path.
            // Otherwise it returns before JobTarget is set, so the caller's optical-disk check
            // sees the default target.
            if (sourcePaths.Count <= 0 || targetPaths.Count <= 0 || targetPaths[0].Paths.Count <= 0)
            {
                NLogger.LogManager.DefaultLogger.Debug("sourcePaths.Count <= 0 || targetPaths.Count <= 0");
                return;
            }

            // An unknown medium returns immediately. In that case no paths, compression or
            // password settings are copied.
            var trgtMedia = (NBEngineLib.Medium_Type)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_TRGMEDIA);
            switch (trgtMedia)
            {
                case NBEngineLib.Medium_Type.eCD:
                    job.JobTarget = NorveTor.Models.JobTarget.OpticalDisk;
                    break;
                case NBEngineLib.Medium_Type.eHDD:
                    job.JobTarget = NorveTor.Models.JobTarget.HardDisk;
                    break;
                case NBEngineLib.Medium_Type.eNetwork:
                    job.JobTarget = NorveTor.Models.JobTarget.LocalNetworkStorage;
                    break;
                case NBEngineLib.Medium_Type.eRemoveable:
                    job.JobTarget = NorveTor.Models.JobTarget.RemovableDisk;
                    break;
                case NBEngineLib.Medium_Type.eOnlineStorage:
                    job.JobTarget = NorveTor.Models.JobTarget.Online;
                    break;
                default:
                    return;
            }

            // Only the first path of the first target entry is used. On the source side only the
            // first entry's paths are read, and empty ones are skipped. For example, source
            // entries {C:\a, "", C:\b} and {D:\c} produce two sources, C:\a and C:\b.
            job.TargetPath = targetPaths[0].Paths[0].Path;
            foreach (var item in sourcePaths[0].Paths)
            {
                if (string.IsNullOrEmpty(item.Path)) continue;
                job.SourceList.Add(new NorveTor.Models.BackupSource() { SourcePath = item.Path, SourceFilter = NorveTor.Models.MediaType.None });
            }

            // A level outside these five cases leaves CompressLevel at whatever value the job
            // already had.
            var level = (NBEngineLib.COMPRESSION_LEVEL)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSIONLEVEL);
            switch (level)
            {
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_NONE:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.None;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_COPY_FILES:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.CopyFiles;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_LOW:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.Low;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_NORMAL:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.Normal;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_HIGH:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.High;
                    break;
            }

            // The archive flag is read separately from the compression level, so a job can carry a
            // level while IsArchive is false.
            job.Option.IsArchive = (bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSION);
            job.Option.IsNeedPassword = (bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_ENCRYPTION);
            // The password is read only when the encryption flag is set. The "as string" read
            // gives null instead of throwing when the value is not a string.
            if (job.Option.IsNeedPassword)
            {
                job.Option.Password = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_PASSWORD) as string;
            }
            // The profile is read only for online targets. The wrapper supplies the user name, and
            // the profile is released afterwards.
            if (job.JobTarget == NorveTor.Models.JobTarget.Online)
            {
                NBEngineLib.INBProfile profile = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_TARGETPROFILE) as NBEngineLib.INBProfile;
                if (profile != null)
                {
                    var nbProfile = new NorveTor.Migration.NBProfileWrapper(profile);
                    job.Option.OnlineUserEmail = nbProfile.UserName;
                    NBEngineLib.ComObject.Release(profile);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as FillBackup but also collects the selected drives. It
        /// requires only a target path, because here the source list may be empty. It sets no
        /// JobTarget and reads no online profile.
        /// </summary>
        private static void FillDriveBackup(NorveTor.Models.DriveBackupJob job, NBEngineLib.IJobData jobData)
        {
            if (job == null || jobData == null)
                return;
            var sourcePaths = new List<PathListItemWrapper>();
            var coll = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_SOURCE_IPATHLISTITEM) as NBEngineLib.INBCollection;
            if (coll != null)
            {
                if (coll.GetCount() > 0)
                {
                    NBCollectionWrapper.ConvertAll<NBEngineLib.IPathListItem, PathListItemWrapper>(coll, sourcePaths, PathListItemWrapper.Converter);
                }
                NBEngineLib.ComObject.Release(coll);
                coll = null;
            }

            var targetPaths = new List<PathListItemWrapper>();
            coll = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_TARGET_IPATHLISTITEM) as NBEngineLib.INBCollection;
            if (coll != null)
            {
                if (coll.GetCount() > 0)
                {
                    NBCollectionWrapper.ConvertAll<NBEngineLib.IPathListItem, PathListItemWrapper>(coll, targetPaths, PathListItemWrapper.Converter);
                }
                NBEngineLib.ComObject.Release(coll);
                coll = null;
            }

            // Only the target list is required. A job with no source paths still gets its drives,
            // target and options.
            if (targetPaths.Count <= 0 || targetPaths[0].Paths.Count <= 0)
            {
                NLogger.LogManager.DefaultLogger.Debug("targetPaths.Count <= 0");
                return;
            }

            // The drive list is read inside its own try. A failure is logged and the method goes
            // on to copy the target, sources and options, and any drives added before the failure
            // stay in DriveList.
            try
            {
                // Drive list
                coll = jobData.GetCollection(NBEngineLib.NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_DRIVEBACKUPITEM) as NBEngineLib.INBCollection;
                if (coll != null)
                {
                    // The index is ulong to match GetCount. Items that are not DriveBackupItem
                    // instances are skipped.
                    for (ulong i = 0; i < coll.GetCount(); i++)
                    {
                        NBEngineLib.DriveBackupItem driveitem = coll.At(i) as NBEngineLib.DriveBackupItem;
                        if (driveitem != null)
                        {
                            bool isOSDrive = (bool)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_DISK);
                            bool isChecked = (bool)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_CHECKED);
                            // Only items that are checked and whose DISK property is false are
                            // added. For example, the pairs (false, checked), (true, checked) and
                            // (false, unchecked) yield one drive.
                            if (!isOSDrive && isChecked)
                            {
                                var drive = new NorveTor.Models.DriveItem();
                                string driveLetter = (string)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_LETTER);
                                string driveLabel = (string)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_LABEL);
                                string driveFileSystem = (string)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_FILESYSTEMTYPE);
                                bool isSystem = (bool)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_IS_OS_PARTITION);
                                // Every value is cast directly to its type, so a null or mistyped
                                // property throws and ends the drive loop through the catch below.
                                // TotalSize comes from ACTUALSIZE and UsedSpace from COMPRESSSIZE.
                                long totalSize = (long)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_ACTUALSIZE);
                                long usedSpace = (long)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_COMPRESSSIZE);
                                long numOfSectors = (long)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_TOTAL_SECTORS);
                                long startSector = (long)driveitem.GetProperty(NBEngineLib.NB_DRIVEBACKUPITEM_PROPERTY_TYPE.NB_DRIVEBACKUPITEM_PROPERTY_STARTSECTOR);

                                // Always true, because only checked items reach this point.
                                drive.isChecked = true;
                                drive.Label = driveLabel;
                                drive.Letter = driveLetter;
                                drive.FileSystem = driveFileSystem;
                                drive.IsSystem = isSystem;
                                drive.TotalSize = totalSize;
                                drive.UsedSpace = usedSpace;
                                drive.StartSector = startSector;
                                drive.NumofSectors = numOfSectors;
                                job.DriveList.Add(drive);
                            }
                        }
                    }
                    NBEngineLib.ComObject.Release(coll);
                }
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetFristChild Failed", ex);
            }

            // As in FillBackup, only the first target path and the first source entry's non-empty
            // paths are copied.
            job.TargetPath = targetPaths[0].Paths[0].Path;
            if (sourcePaths.Count > 0)
            {
                foreach (var item in sourcePaths[0].Paths)
                {
                    if (string.IsNullOrEmpty(item.Path)) continue;
                    job.SourceList.Add(new NorveTor.Models.BackupSource() { SourcePath = item.Path, SourceFilter = NorveTor.Models.MediaType.None });
                }
            }

            // The same five-way compression mapping as FillBackup, and an unknown level again
            // leaves the existing value.
            var level = (NBEngineLib.COMPRESSION_LEVEL)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSIONLEVEL);
            switch (level)
            {
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_NONE:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.None;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_COPY_FILES:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.CopyFiles;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_LOW:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.Low;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_NORMAL:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.Normal;
                    break;
                case NBEngineLib.COMPRESSION_LEVEL.COMPRESSION_LEVEL_HIGH:
                    job.Option.CompressLevel = NorveTor.Models.CompressLevel.High;
                    break;
            }

            // The archive and encryption flags are direct bool casts, so a missing value throws
            // out of this method and the caller's outer catch fails the parse.
            job.Option.IsArchive = (bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSION);
            job.Option.IsNeedPassword = (bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_ENCRYPTION);
            if (job.Option.IsNeedPassword)
            {
                job.Option.Password = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_PASSWORD) as string;
            }
        }

        /// <summary>
        /// Fills the given option from the stored job type. It returns without changes when either
        /// argument is null or the type is unknown, so the option keeps what its owner gave it.
        /// </summary>
        private static void FillSchedule(NorveTor.Models.JobScheduleOption scheduleOption, NBEngineLib.IJobData jobData)
        {
            if (scheduleOption == null || jobData == null)
            {
                return;
            }
            // Without a stored start date, the migration moment becomes the start time of daily,
            // weekly and monthly schedules.
            DateTime dtStart = DateTime.Now;
            object objStart = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBSTARTDATE);
            if (objStart != null)
            {
                dtStart = (DateTime)objStart;
            }
            var jobType = (NBEngineLib.JobType)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBTYPE);
            switch (jobType)
            {
                // One-off jobs become manual, and continuous jobs carry no start time.
                case NBEngineLib.JobType.eJobOnce:
                    scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Manualy;
                    break;
                case NBEngineLib.JobType.eJobContinuousFileBackup:
                    scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Continuously;
                    break;
                // Each timed schedule gets a new sub-object, which replaces any previous one.
                case NBEngineLib.JobType.eJobDaily:
                    {
                        scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Daily;
                        scheduleOption.Daily = new NorveTor.Models.ScheduleDaily();
                        scheduleOption.Daily.StartTime = dtStart;
                    }
                    break;
                case NBEngineLib.JobType.eJobWeekly:
                    {
                        scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Weekly;
                        scheduleOption.Weekly = new NorveTor.Models.ScheduleWeekly();
                        scheduleOption.Weekly.StartTime = dtStart;

                        // The day flags are tested from Saturday through Friday and the first true
                        // one wins. With both Monday and Friday set, the result is Monday. If none
                        // is set, DayOfWeek keeps the ScheduleWeekly default.
                        if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_SATURDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Saturday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_SUNDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Sunday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_MONDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Monday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_TUESDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Tuesday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_WEDNESDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Wednesday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_THURSDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Thursday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_FRIDAY))
                        {
                            scheduleOption.Weekly.DayOfWeek = System.DayOfWeek.Friday;
                        }
                    }
                    break;
                case NBEngineLib.JobType.eJobMonthly:
                    {
                        scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Monthly;
                        scheduleOption.Monthly = new NorveTor.Models.ScheduleMonthly();
                        scheduleOption.Monthly.MonthlyMode = NorveTor.Models.MonthlyMode.DayOfMonth;
                        scheduleOption.Monthly.StartTime = dtStart;

                        // -1 marks the last day of the month. Otherwise the day number comes from
                        // the start date, so a start on the 15th gives 15.
                        if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_LASTDAY))
                        {
                            scheduleOption.Monthly.NthDayOfMonth = -1;
                        }
                        else
                        {
                            scheduleOption.Monthly.NthDayOfMonth = dtStart.Day;
                        }
                    }
                    break;
                case NBEngineLib.JobType.eJobMonthlyDOW:
                    {
                        scheduleOption.ScheduleType = NorveTor.Models.JobScheduleType.Monthly;
                        scheduleOption.Monthly = new NorveTor.Models.ScheduleMonthly();
                        scheduleOption.Monthly.MonthlyMode = NorveTor.Models.MonthlyMode.WeekOfMonth;
                        scheduleOption.Monthly.StartTime = dtStart;

                        // The week flags are tested first to last and the first true one wins. If
                        // none is set, NthWeekOfMonth keeps its default.
                        if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_FIRST))
                        {
                            scheduleOption.Monthly.NthWeekOfMonth = NorveTor.Models.WeekOfMonth.First;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_SECOND))
                        {
                            scheduleOption.Monthly.NthWeekOfMonth = NorveTor.Models.WeekOfMonth.Second;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_THIRD))
                        {
                            scheduleOption.Monthly.NthWeekOfMonth = NorveTor.Models.WeekOfMonth.Third;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_FOURTH))
                        {
                            scheduleOption.Monthly.NthWeekOfMonth = NorveTor.Models.WeekOfMonth.Fourth;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_MONTHLY_LAST))
                        {
                            scheduleOption.Monthly.NthWeekOfMonth = NorveTor.Models.WeekOfMonth.Last;
                        }
                        // The same day order as the weekly case, so the same priority applies when
                        // several flags are set.
                        if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_SATURDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Saturday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_SUNDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Sunday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_MONDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Monday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_TUESDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Tuesday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_WEDNESDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Wednesday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_THURSDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Thursday;
                        }
                        else if ((bool)jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_ON_FRIDAY))
                        {
                            scheduleOption.Monthly.DayOfWeek = System.DayOfWeek.Friday;
                        }
                        break;
                    }
                // Any other stored job type leaves scheduleOption as it was, including its
                // ScheduleType.
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns true when bit 0x0010 of the stored attributes is set. For example, 0x0030 gives
        /// true and 0x0020 gives false. A null item, or any error while reading or casting the
        /// property, gives false.
        /// </summary>
        internal static bool GetIsFolder(NBEngineLib.IFileBackupItem item)
        {
            if (item == null)
            {
                return false;
            }
            try
            {
                var fileAttr = (uint)item.GetProperty(NBEngineLib.NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ATTRIBUTES);
                return (fileAttr & 0x0010) == 0x0010;
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetIsFolder Failed", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the item's first child node, or null when the input is null, the read throws, or
        /// the result is not an IFileBackupItem. Together with GetBrotherNode, this lets a caller
        /// walk a tree by going down to a child and then across its siblings until null.
        /// </summary>
        internal static NBEngineLib.IFileBackupItem GetFristChild(NBEngineLib.IFileBackupItem jobData)
        {
            if (jobData == null)
            {
                return null;
            }
            try
            {
                return jobData.GetCollection(NBEngineLib.NB_FILEBACKUPITEM_COLLECTION_TYPE.NB_FILEBACKUPITEM_COLLECTION_CHILD) as NBEngineLib.IFileBackupItem;
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetFristChild Failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the next sibling of the item, with the same null rules as GetFristChild. A null
        /// result ends a walk across one level of the tree.
        /// </summary>
        internal static NBEngineLib.IFileBackupItem GetBrotherNode(NBEngineLib.IFileBackupItem jobData)
        {
            if (jobData == null)
            {
                return null;
            }
            try
            {
                return jobData.GetCollection(NBEngineLib.NB_FILEBACKUPITEM_COLLECTION_TYPE.NB_FILEBACKUPITEM_COLLECTION_NEXT) as NBEngineLib.IFileBackupItem;
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetBrotherNode Failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Gives an empty string, never null, for a null item or a failed read. Callers can
        /// therefore test with string.IsNullOrEmpty.
        /// </summary>
        internal static string GetPath(NBEngineLib.IFileBackupItem jobData)
        {
            if (jobData == null)
            {
                return string.Empty;
            }
            try
            {
                string filePath = jobData.GetProperty(NBEngineLib.NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_PATH);
                return filePath;
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetPath Failed", ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins the item's backup folder and target path, then turns every backslash into a
        /// forward slash. For example, "D:\Backup" and "docs\a.txt" become "D:/Backup/docs/a.txt".
        /// A null item or any error gives an empty string.
        /// </summary>
        internal static string GetBackupPath(NBEngineLib.IFileBackupItem jobData)
        {
            if (jobData == null)
            {
                return string.Empty;
            }
            try
            {
                string filePath = jobData.GetProperty(NBEngineLib.NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_BACKUPFOLDER);
                string relPath = jobData.GetProperty(NBEngineLib.NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_TARGETPATH);
                // The separators are replaced only after combining, so separators added by Combine
                // are also converted.
                relPath = Alphaleonis.Win32.Filesystem.Path.Combine(filePath, relPath);
                relPath = relPath.Replace('\\', '/');
                return relPath;
            }
            catch (Exception ex)
            {
                NLogger.LogHelper.DefaultLogger.Error("GetBackupPath Failed", ex);
            }
            return string.Empty;
        }
    }
}
