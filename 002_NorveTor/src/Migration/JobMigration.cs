/*
 * Scans the old job folder under the company data folder for "*.nji" files, parses each one into a
 * MigratedJob, and adds the jobs the job manager does not already know as sync or backup jobs.
 * Before a job is added, FillLastBackupInfo uses the target type to choose how to rebuild its last
 * backup record. Disk-type targets read a folder map from a JSON file. Optical and online targets
 * walk the engine's item tree through EnumAndStoreBackedupFiles. Both routes feed file rows in
 * batches into one MigrateToDatabase, and MigrateFileEnd must follow the last batch to close it.
 * One shared dbFiles list carries pending rows through every level of the recursion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Migration;
using NorveTor.Models;
using NBEngineLib;

namespace NorveTor.Migration
{
    class JobMigration : BaseMigration
    {
        public JobMigration()
            : base(JobMigrationContent.Job)
        {
        }

        /// <summary>
        /// Returns false only when the old job folder is missing; otherwise returns true, even
        /// after a logged exception.
        /// </summary>
        public override bool Migrate()
        {
            LogManager.DefaultLogger.Debug("==JobMigration start");
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(Utilities.Common.FolderDefine.CompanyDataFolder, OLD_JOB_FILES_PATH));
                if (!dir.Exists)
                {
                    return false;
                }
                string searchPattern = "*.nji";
                FileInfo[] files = dir.GetFiles(searchPattern);
                if (files != null)
                {
                    foreach (FileInfo f in files)
                    {
                        // Cancellation is checked once per file, so a job already in progress
                        // always finishes first.
                        if (_isCancel)
                        {
                            break;
                        }
                        LogManager.DefaultLogger.DebugFormat("Find one file:{0}", f.FullName);
                        // Names longer than 40 characters are skipped without being parsed.
                        if(f.Name.Length > 40)
                        {
                            LogManager.DefaultLogger.Debug("Invalid job file, Maybe it is a Merge Job, ignorent it");
                            continue;
                        }
                        MigratedJob job = ParseOldJob(READ_DATA_TYPES.RD_DEFAULT, 
                            f.FullName, false);
                        if (job == null || !job.IsValidJob)
                        {
                            continue;
                        }
                        LogManager.DefaultLogger.DebugFormat("Parse Old Job:{0}", job);
                        // This duplicate check comes before FillLastBackupInfo, so an existing job
                        // never reaches the database step, which clears that job's stored file
                        // rows.
                        if (DataManager.UIJobManagerInstance.IsJobExisted(job.Job))
                        {
                            //Merge job is in Job file.
                            LogManager.DefaultLogger.DebugFormat("Job already existed in Job list, ignorent, {0}", job);
                            continue;
                        }
                        // A failure while filling the last backup is only logged; the job is still
                        // added below.
                        try
                        {
                            //migrate job last backup file
                            FillLastBackupInfo(job.Job as Models.BackupJob, job.JobData);
                        }
                        catch (Exception ex)
                        {
                            LogManager.DefaultLogger.Error("FillLastBackupInfo ", ex);
                        }
                        //add Job
                        if (job.Job.Type == Models.JobType.Sync)
                        {
                            // The result is only logged, so a failed add does not stop the loop.
                            ErrorCode err = DataManager.UIJobManagerInstance.AddSyncJob(job.Job as Models.SyncJob);
                            LogManager.DefaultLogger.DebugFormat("AddSyncJob return :{0}", err);
                        }
                        else if (job.Job.Type == Models.JobType.Backup)
                        {
                            BackupJob bkJob = job.Job as BackupJob;
                            // For example, a hard-disk job with a non-copy extended target and a
                            // continuous schedule is added as manual, while an online job keeps
                            // its continuous schedule.
                            if (bkJob.JobTarget != JobTarget.Online 
                                && bkJob.ExtendJobTarget != null 
                                && !bkJob.ExtendJobTarget.IsCopyBackup
                                && bkJob.JobScheduleOption.ScheduleType == JobScheduleType.Continuously)
                            {
                                //Set to Manual, If we need support the continious full backup, remove this statement
                                bkJob.JobScheduleOption.ScheduleType = JobScheduleType.Manualy;
                            }  
                            // As with sync jobs, the error code is logged and the loop continues.
                            ErrorCode err = DataManager.UIJobManagerInstance.AddBackupJob(bkJob);
                            LogManager.DefaultLogger.DebugFormat("AddBackupJob return :{0}", err);
                        }

                        LogManager.DefaultLogger.Debug("Load one job end");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the scan, so the remaining files are not processed.
                LogManager.DefaultLogger.Error("==JobMigration Exception", ex);
            }

            LogManager.DefaultLogger.Debug("==JobMigration end");
            return true;
        }

        #region private

        /// <summary>
        /// For a sync job, the BackupJob cast yields null and the method returns at once.
        /// </summary>
        private void FillLastBackupInfo(BackupJob bkjob, IJobData jobData)
        {
            if (bkjob == null || jobData == null)
            {
                return;
            }
            // Hard disk, network storage and removable disk use the JSON folder map route. Optical
            // and online use the item tree route, and the flag tells the two apart. Any other
            // target leaves LastBackupFile unset.
            switch (bkjob.JobTarget)
            {
                case JobTarget.HardDisk:
                case JobTarget.LocalNetworkStorage:
                case JobTarget.RemovableDisk:
                    FillHDDLastBackup(bkjob, jobData);
                    break;

                case JobTarget.OpticalDisk:
                    FillODDOrOnlineLastBackup(bkjob, jobData, true);
                    break;

                case JobTarget.Online:
                    FillODDOrOnlineLastBackup(bkjob, jobData, false);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Parses the file named by the job's backup file path property as a second job to get the
        /// tree file name, GUID and path. It then stores those in LastBackupFile and writes one
        /// database row for each file in the folder map.
        /// </summary>
        private void FillHDDLastBackup(BackupJob bkjob, IJobData jobData)
        {
            LogHelper.DefaultLogger.Debug("FillHDDLastBackup");
            string nbixPath = jobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPFILEPATH);
            LogHelper.DefaultLogger.DebugFormat("NB_JOBDATA_PROPERTY_BACKUPFILEPATH, Path={0}", nbixPath);
            // Without a path, the job gets no last backup record.
            if (String.IsNullOrEmpty(nbixPath)) return;
            
            MigratedJob parsedJob = ParseOldJob(READ_DATA_TYPES.RD_DEFAULT, nbixPath, false);
            if (parsedJob == null || !parsedJob.IsValidJob || parsedJob.JobData == null)
            {
                return;
            }

            string filename = parsedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_NAME);
            string guid = parsedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_GUID);
            string filepath = parsedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_PATH);
            // Only the name and path are required; the GUID may be empty and is stored as it is.
            if (String.IsNullOrEmpty(filename) || String.IsNullOrEmpty(filepath))
            {
                // parsedJob is disposed on every exit after a successful parse.
                parsedJob.Dispose();
                return;
            }

            bkjob.LastBackupFile = new LastBackupFile();
            bkjob.LastBackupFile.GUID = guid;
            // Name is the path without its folder or extension; for example,
            // "D:\Backups\Weekly.dat" becomes "Weekly".
            bkjob.LastBackupFile.Name = Path.GetFileNameWithoutExtension(filepath);
            bkjob.LastBackupFile.NbixName = filename;
            bkjob.LastBackupFile.NbixFilePath = filepath;

            //Enum files and store it into database, ignore the Number of files
            Dictionary<string, JsonModel.FolderInfo> allFolders = JsonModel.NbixJsonWrite.GetFolderMap(bkjob.LastBackupFile.NbixFilePath);
            // With an empty map, LastBackupFile stays set but no database is opened, so existing
            // rows are left alone.
            if (allFolders.Count == 0)
            {
                parsedJob.Dispose();
                return;
            }

            MigrateToDatabase dbMigration = new MigrateToDatabase(bkjob.JobID);
            List<NorveTor.Database.BackupDbFile> dbFiles = new List<NorveTor.Database.BackupDbFile>();
            foreach (string folderName in allFolders.Keys)
            {
                JsonModel.FolderInfo info = allFolders[folderName];
                foreach (JsonModel.JsonFileInfo file in info.FileSystemInfos)
                {
                    if (file.IsFolder)
                    {
                        continue;
                    }
                    // The row path joins the folder name and the file name. LastBackedupTime is
                    // DateTime.MinValue, and the UTC CreationTime is not assigned on this route.
                    NorveTor.Database.BackupDbFile dbFile = new NorveTor.Database.BackupDbFile()
                    {
                        LocalFilePath = Path.Combine(info.Name, file.Name),
                        LocalFileSize = file.Size,
                        MediaType = MediaType.None,
                        BackedupFileSize = file.Size,
                        LocalFileState = NorveTor.Database.LocalFileState.Backedup,
                        LastBackedupTime = DateTime.MinValue,
                        ModiticationTime = Utilities.Common.Utility.ConvertJsonToDatetime(file.LastWUTCStr, DateTimeKind.Utc),
                        ModiticationTimeLocal = Utilities.Common.Utility.ConvertJsonToDatetime(file.LastWStr, DateTimeKind.Local),
                        CreationTimeLocal = Utilities.Common.Utility.ConvertJsonToDatetime(file.CreateStr, DateTimeKind.Local)
                    };
                    dbFiles.Add(dbFile);
                    // Rows are flushed every 500. For example, 1203 files go in as 500, 500, and
                    // then 203 after the loop.
                    if (dbFiles.Count >= 500)
                    {
                        dbMigration.MigrateFile(dbFiles);
                        dbFiles.Clear();
                    }
                }
            }
            if (dbFiles.Count > 0)
            {
                dbMigration.MigrateFile(dbFiles);
                dbFiles.Clear();
            }
            // Closes the database that the first MigrateFile call opened.
            dbMigration.MigrateFileEnd();
            parsedJob.Dispose();
        }

        /// <summary>
        /// Reads the last backup with the last-backed-up and no-file-data flags combined, then
        /// walks its item tree into the job's database.
        /// </summary>
        private void FillODDOrOnlineLastBackup(BackupJob bkjob, IJobData jobData, bool isOdd)
        {
            READ_DATA_TYPES type = READ_DATA_TYPES.RD_LAST_BACKEDUP | READ_DATA_TYPES.RD_LOAD_NO_FILE_DATA;
            string nbixPath = jobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPFILEPATH);
            if (String.IsNullOrEmpty(nbixPath))
            {
                return;
            }
            // For online jobs only, TargetPath gains a subfolder named after the backup file; for
            // example, "Cloud" with "...\Job1.nbix" becomes "Cloud\Job1". This change happens
            // before the parse and stays even if the parse fails.
            if (!isOdd)
            {
                //change extend jobtarget to folder path
                string folderName = Path.GetFileNameWithoutExtension(nbixPath);
                bkjob.TargetPath = Path.Combine(bkjob.TargetPath, folderName);
            }
            //Get cloud target ID
            INBCollection targets = jobData.GetCollection(NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_ONLINETARGETPERSISTID) as INBCollection;
            if (targets != null)
            {
                if (targets.GetCount() > 0)
                {
                    string firstTarget = targets.At(0);
                    string targetPersistID = targets.At(0);
                }

                // The COM collection is released explicitly once it has been read.
                NBEngineLib.ComObject.Release(targets);
            }

            //Parse Last backup file
            MigratedJob parsedJob = ParseOldJob(type, nbixPath, true);
            // On this early return, no MigrateToDatabase exists yet, so there is nothing to close.
            if (parsedJob == null || !parsedJob.IsValidJob || parsedJob.JobData == null)
            {
                return;
            }
            //Enum all backuped files and insert into LocalDatabase
            MigrateToDatabase dbMigration = new MigrateToDatabase(bkjob.JobID);
            List<NorveTor.Database.BackupDbFile> dbFiles = new List<NorveTor.Database.BackupDbFile>();

            IFileBackupItem fileCollection = null;
            // An enumeration failure is logged, and any rows still pending in dbFiles are flushed
            // below.
            try
            {
                fileCollection = parsedJob.JobData.GetCollection(NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_FILEBACKUPITEM) as IFileBackupItem;
                if (fileCollection != null)
                {
                    EnumAndStoreBackedupFiles(fileCollection, dbMigration, dbFiles);
                    NBEngineLib.ComObject.Release(fileCollection);
                }
            }
            catch (Exception ex)
            {
                LogHelper.DefaultLogger.Error("FillOnlineLastBackup Failed", ex);
            }

            //Flush remaines and last transaction
            if (dbFiles.Count > 0)
            {
                dbMigration.MigrateFile(dbFiles);
                dbFiles.Clear();
            }
            // If no batch was ever passed in, the database was never opened or cleared.
            dbMigration.MigrateFileEnd();
            parsedJob.Dispose();
        }

        /// <summary>
        /// Walks the tree depth first. It takes the first child, then each sibling through
        /// GetBrotherNode, and recurses into folders with the same dbFiles list. A file becomes a
        /// row only when its backed-up property is set; other files are skipped.
        /// </summary>
        internal void EnumAndStoreBackedupFiles(IFileBackupItem fileCollection, MigrateToDatabase database, List<NorveTor.Database.BackupDbFile> dbFiles)
        {
            IFileBackupItem item = GetFristChild(fileCollection);
            if (item != null)
            {
                do
                {
                    if (GetIsFolder(item))
                    {
                        EnumAndStoreBackedupFiles(item, database, dbFiles);
                    }
                    else
                    {
                        string backedupID = GetBackupPath(item);
                        if (item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_BACKEDUP))
                        {
                            DateTime modificationTime = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATEUTC);
                            // SpecifyKind only relabels the kind and does not shift the clock
                            // value.
                            modificationTime = DateTime.SpecifyKind(modificationTime, DateTimeKind.Utc);

                            DateTime modificationTimeLocal = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATE);
                            modificationTimeLocal = DateTime.SpecifyKind(modificationTimeLocal, DateTimeKind.Local);

                            DateTime creationTime = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATEUTC);
                            creationTime = DateTime.SpecifyKind(creationTime, DateTimeKind.Utc);

                            DateTime creationTimeLocal = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATE);
                            creationTimeLocal = DateTime.SpecifyKind(creationTimeLocal, DateTimeKind.Local);

                            NorveTor.Database.BackupDbFile dbFile = new NorveTor.Database.BackupDbFile()
                            {
                                LocalFilePath = GetPath(item),
                                LocalFileSize = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ACTUALSIZE),
                                MediaType = MediaType.None,
                                BackedupFileSize = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ACTUALSIZE),
                                LocalFileState = NorveTor.Database.LocalFileState.Backedup,
                                LastBackedupTime = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_BACKUPDATE),
                                ModiticationTime = modificationTime,
                                CreationTime = creationTime,
                                ModiticationTimeLocal = modificationTimeLocal,
                                CreationTimeLocal = creationTimeLocal,
                                BackedupFileId = backedupID
                            };
                            dbFiles.Add(dbFile);
                        }
                    }
                    item = GetBrotherNode(item);
                } while (item != null);
            }

            // This check runs once at the end of each folder level and only when more than 500
            // rows are pending, so one large level can hold many more. FillODDOrOnlineLastBackup
            // flushes whatever remains.
            if (dbFiles.Count > 500)
            {
                //save into database
                database.MigrateFile(dbFiles);
                dbFiles.Clear();
            }
        }   
        #endregion
    }
}
