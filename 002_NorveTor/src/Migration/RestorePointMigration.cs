/*
 * Reads legacy .nbi job files through the engine parsers and turns them into restore points or job
 * models. Migrate scans the legacy job folder under the company data folder and passes each .nbi
 * file to MigrateOldJobFile. MigrateOldJobFile keeps only backup jobs already in the UI job list
 * and copies the password from that listed job when needed. It then dispatches by target:
 * disk-style targets record the last backup tree file and create a restore point, and optical
 * targets copy the .nbi into the restore point folder. The Parse and Get…SelectedFiles entry
 * points pick one of three parser variants by the isOldData/isDrive flags and dispose the parsed
 * MigratedJob before returning. The nbix helpers group backed-up files into a folder map keyed by
 * lower-cased path, creating each missing ancestor folder along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using NBEngineLib;
using Utilities.Common;

namespace NorveTor.Migration
{
    /// <summary>
    /// Migration for Restore Point and parse individual old job nbi
    /// </summary>
    public class RestorePointMigration : BaseMigration
    {
        /// <summary>
        /// Tags this migration with the restore-point content kind for the base class.
        /// </summary>
        public RestorePointMigration() : base(JobMigrationContent.RestorePoint)
        {
        }

        /// <summary>
        /// Migration for restore points
        /// </summary>
        /// <returns></returns>
        public override bool Migrate()
        {
            // Processes legacy job files one at a time and stops early when the base class cancel
            // flag is set.
            BackItUp.NLogger.LogManager.DefaultLogger.Debug("==RestorePointMigration start");

            try
            {
                // The legacy files live in a fixed subfolder of the company data folder.
                DirectoryInfo di = new DirectoryInfo(System.IO.Path.Combine(Utilities.Common.FolderDefine.CompanyDataFolder, OLD_JOB_FILES_PATH));

                if (!di.Exists)
                {
                    // A missing legacy folder is the only case that yields false; every other
                    // path, including a caught exception, returns true.
                    return false;
                }

                string ext = "*.nbi";
                FileInfo[] ar = di.GetFiles(ext);
                if (null != ar)
                {
                    foreach (FileInfo fi in ar)
                    {
                        // Cancellation is checked before each file, so files handled before the
                        // flag was set stay migrated.
                        if (_isCancel)
                        {
                            break;
                        }

                        BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("==Find file:{0}", fi.FullName);

                        // Keeps only files whose extension is exactly .nbi, ignoring case, so any
                        // match with a longer extension such as .nbix is skipped.
                        if (string.Compare(fi.Extension, ".nbi", true) == 0)
                        {
                            // The returned job is not used here; each file's effect is the restore
                            // point or copy that MigrateOldJobFile makes.
                            MigrateOldJobFile(fi.FullName);

                            BackItUp.NLogger.LogManager.DefaultLogger.Debug("Load one restore point end");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole scan, so files after the failing one are not
                // processed, yet the method still returns true.
                BackItUp.NLogger.LogManager.DefaultLogger.Error("==RestorePointMigration Exception", ex);
            }

            BackItUp.NLogger.LogManager.DefaultLogger.Debug("==RestorePointMigration end");

            return true;
        }

        /// <summary>
        /// Migrate restor point file to IRestorePointManager
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static NorveTor.Models.Job MigrateOldJobFile(string filePath)
        {
            // Both job data and last backup file information are requested, because the disk
            // branch below reads the tree file properties from JobData.
            NBEngineLib.READ_DATA_TYPES readDataType = READ_DATA_TYPES.READ_DATA_TYPE_JOB_DATA
                                 | READ_DATA_TYPES.READ_DATA_TYPE_LAST_BACKUP_FILE;


            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("one restore point file:{0}", filePath);
            MigratedJob migratedJob = ParseOldJob(readDataType, filePath, true);

            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("Old Job Restore Point file:{0}", migratedJob);


            // Rejects a failed parse, a result missing its Job or JobData, and any non-backup job,
            // disposing what was parsed before returning null.
            if (null == migratedJob || null == migratedJob.Job || null == migratedJob.JobData || migratedJob.Job.Type != NorveTor.Models.JobType.Backup)
            {
                if (null != migratedJob)
                {
                    migratedJob.Dispose();
                }
                return null;
            }

            // Only jobs that still appear in the UI job list are migrated; others are logged and
            // skipped with a null result.
            if (!DataManager.UIJobManagerInstance.IsJobExisted(migratedJob.Job))
            {
                BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("Job is not in Job List, ignorent it:{0}", migratedJob.Job);
                return null;
            }

            var bkJob = migratedJob.Job as NorveTor.Models.BackupJob;
            // The listed job is looked up by JobID so its settings can be copied onto the parsed
            // job.
            var ownerJob = DataManager.UIJobManagerInstance.GetSameJobWithJobID(migratedJob.Job.JobID) as NorveTor.Models.BackupJob;
            // For archive jobs that need a password, the parsed job takes the password from the
            // listed job.
            if (bkJob.Option.IsArchive && bkJob.Option.IsNeedPassword)
            {
                bkJob.Option.Password = ownerJob.Option.Password;
            }

            // Hard disk, network storage and removable disk share the tree-file path; optical
            // disks copy the .nbi file; Online and any other target make no change here.
            switch (bkJob.JobTarget)
            {
                case NorveTor.Models.JobTarget.HardDisk:
                case NorveTor.Models.JobTarget.LocalNetworkStorage:
                case NorveTor.Models.JobTarget.RemovableDisk:
                    MigrateHDDRestorePoint(filePath, bkJob, migratedJob.JobData);
                    break;
                case NorveTor.Models.JobTarget.OpticalDisk:
                    MigrateODDRestorePoint(filePath, bkJob, migratedJob.JobData);
                    break;
                case NorveTor.Models.JobTarget.Online:
                default:
                    break;
            }

            // JobData is no longer needed once the restore point or copy is made, so the parsed
            // wrapper is disposed before the job is returned.
            migratedJob.Dispose();

            // The returned job carries LastBackupFile only when the disk branch found both a tree
            // file name and path.
            return bkJob;
        }


        /// <summary>
        /// Just Parse Old Data nbi Job
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static NorveTor.Models.Job ParseOldDataJob(string filePath)
        {
            // Uses the old-data parser variant.
            return InternalParseOldJob(filePath, true, false);
        }


        /// <summary>
        /// Just Parse Drive Backup Job which are not in Job List
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static NorveTor.Models.Job ParseDriveBackupJob(string filePath)
        {
            // Uses the drive-backup parser variant.
            return InternalParseOldJob(filePath, false, true);
        }


        /// <summary>
        /// Just Parse Job, to get Job Model information
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static NorveTor.Models.Job ParseOldJob(string filePath)
        {
            // Uses the default parser variant.
            return InternalParseOldJob(filePath, false, false);
        }


        /// <summary>
        /// Shared body of the three Parse wrappers; when both flags are true, isOldData wins
        /// because it is tested first.
        /// </summary>
        private static NorveTor.Models.Job InternalParseOldJob(string filePath, bool isOldData, bool isDrive)
        {
            NorveTor.Models.Job job = null;
            // Requests the same data flags as MigrateOldJobFile, so the last backup tree file
            // properties are available below.
            NBEngineLib.READ_DATA_TYPES readDataType = READ_DATA_TYPES.READ_DATA_TYPE_JOB_DATA
                                 | READ_DATA_TYPES.READ_DATA_TYPE_LAST_BACKUP_FILE;


            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("InternalParseOldJob: {0}, isOldData:{1}, isDrive{2}", filePath, isOldData,isDrive);
            MigratedJob migratedJob = null;
            if (isOldData)
            {
                migratedJob = ParseOldDataJob(readDataType, filePath, true);
            }
            else if (isDrive)
            {
                migratedJob = ParseDriveBackupJob(readDataType, filePath, true);
            }
            else { 
                migratedJob = ParseOldJob(readDataType, filePath, true);
            }


            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("Parse Old Job Restore Point file:{0}", migratedJob);

            // Unlike InternalGetSelectedFiles, no job type check is made, so a parsed job of any
            // type is returned as long as Job and JobData exist.
            if (null != migratedJob && null != migratedJob.Job && null != migratedJob.JobData)
            {
                string lastBackupFileName = migratedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_NAME);
                string lastBackupFileGuid = migratedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_GUID);
                string lastBackupFilePath = migratedJob.JobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_PATH);

                // LastBackupFile is set only when both name and path are non-empty; the GUID may
                // still be empty.
                if (!string.IsNullOrEmpty(lastBackupFileName) && !string.IsNullOrEmpty(lastBackupFilePath))
                {
                    var bkJob = migratedJob.Job as NorveTor.Models.BackupJob;
                    bkJob.LastBackupFile = new NorveTor.Models.LastBackupFile();
                    bkJob.LastBackupFile.GUID = lastBackupFileGuid;
                    // Name comes from the tree file path, so a path ending in Job1.nbix gives
                    // Job1, while NbixName keeps the stored name as read.
                    bkJob.LastBackupFile.Name = System.IO.Path.GetFileNameWithoutExtension(lastBackupFilePath);
                    bkJob.LastBackupFile.NbixName = lastBackupFileName;
                    bkJob.LastBackupFile.NbixFilePath = lastBackupFilePath;
                }

                job = migratedJob.Job;
                // Records the .nbi path the job was read from on the returned model.
                migratedJob.Job.JobFilePath = filePath;
            }

            // Disposed on every path; the method returns null when parsing failed or Job or
            // JobData was missing.
            if (null != migratedJob)
            {
                migratedJob.Dispose();
            }

            return job;
        }


        /// <summary>
        /// GetSelectedFiles from the nbi file
        /// </summary>
        /// <param name="userSelected">User selected files</param>
        /// <param name="nbiFile">backup nbi files</param>
        /// <returns></returns>
        public static List<NorveTor.Models.RestoreFile> GetDriveSelectedFiles(List<NorveTor.Models.RestoreFile> userSelected, string nbiFile)
        {
            // Uses the drive-backup parser variant.
            return InternalGetSelectedFiles(userSelected, nbiFile, false, true);
        }


        /// <summary>
        /// GetSelectedFiles from the nbi file
        /// </summary>
        /// <param name="userSelected">User selected files</param>
        /// <param name="nbiFile">backup nbi files</param>
        /// <returns></returns>
        public static List<NorveTor.Models.RestoreFile> GetOldDataSelectedFiles(List<NorveTor.Models.RestoreFile> userSelected, string nbiFile)
        {
            // Uses the old-data parser variant.
            return InternalGetSelectedFiles(userSelected, nbiFile, true, false);
        }

        /// <summary>
        /// GetSelectedFiles from the nbi file
        /// </summary>
        /// <param name="userSelected">User selected files</param>
        /// <param name="nbiFile">backup nbi files</param>
        /// <returns></returns>
        public static List<NorveTor.Models.RestoreFile> GetSelectedFiles(List<NorveTor.Models.RestoreFile> userSelected, string nbiFile)
        {
            // Uses the default parser variant.
            return InternalGetSelectedFiles(userSelected, nbiFile, false, false);
        }


        /// <summary>
        /// GetSelectedFiles from the nbi file
        /// </summary>
        /// <param name="userSelected">User selected files</param>
        /// <param name="nbiFile">backup nbi files</param>
        /// <returns></returns>
        public static List<NorveTor.Models.RestoreFile> InternalGetSelectedFiles(List<NorveTor.Models.RestoreFile> userSelected, string nbiFile, bool isOldData, bool isDrive)
        {
            // Starts empty and is returned as is when parsing fails, the job is not a backup, or
            // the tree cannot be read.
            List<NorveTor.Models.RestoreFile> filesList = new List<NorveTor.Models.RestoreFile>();
            NBEngineLib.READ_DATA_TYPES readDataType = READ_DATA_TYPES.READ_DATA_TYPE_JOB_DATA
                                                                 | READ_DATA_TYPES.READ_DATA_TYPE_LAST_BACKUP_FILE;

            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("ParseOldJob restore point file:{0}", nbiFile);
            MigratedJob migratedJob = null;
            // As in InternalParseOldJob, isOldData takes precedence over isDrive.
            if (isOldData)
            {
                migratedJob = ParseOldDataJob(readDataType, nbiFile, true);
            }
            else if (isDrive)
            {
                migratedJob = ParseDriveBackupJob(readDataType, nbiFile, true);
            }
            else { 
                migratedJob = ParseOldJob(readDataType, nbiFile, true);
            }
 

            BackItUp.NLogger.LogManager.DefaultLogger.DebugFormat("Parse Old Restore Point file:{0}", migratedJob);

            // Only backup jobs have a file tree to match against, so other job types yield an
            // empty list.
            if (null != migratedJob && null != migratedJob.Job && null != migratedJob.JobData && migratedJob.Job.Type == NorveTor.Models.JobType.Backup)
            {
                NBEngineLib.IFileBackupItem topNode = null;
                try
                {
                    // The file backup item collection is the root node of the engine's file tree.
                    topNode = migratedJob.JobData.GetCollection(NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_FILEBACKUPITEM) as NBEngineLib.IFileBackupItem;
                    if (null != topNode)
                    {
                        EnumSelectedFiles(userSelected, filesList, topNode);

                        // The root COM node is released after the walk finishes.
                        NBEngineLib.ComObject.Release(topNode);

                    }
                }
                catch (Exception ex)
                {
                    // Errors reading or walking the tree are logged, and the files collected so
                    // far are still returned.
                    BackItUp.NLogger.LogHelper.DefaultLogger.Error("GetSelectedFiles Failed", ex);
                }

            }

            if (null != migratedJob)
            {
                migratedJob.Dispose();
            }

            return filesList;
        }

        /// <summary>
        /// Walks the children of item by first-child and next-sibling links. A child matching a
        /// user selection is taken whole; a non-matching folder is searched further for deeper
        /// selections; a non-matching file is dropped. For example, with C:\Docs selected, the C:\
        /// folder does not match and is entered, then C:\Docs matches and every file below it is
        /// added without further matching.
        /// </summary>
        private static void EnumSelectedFiles(List<NorveTor.Models.RestoreFile> userSelected, IList<NorveTor.Models.RestoreFile> filesList, IFileBackupItem item)
        {
            IFileBackupItem child = GetFristChild(item);
            if (null != child)
            {
                do
                {
                    bool isFolder = GetIsFolder(child);
                    string path = GetPath(child);

                    // Folders and files are matched by different rules in IsUserSelectedPath, so
                    // the folder flag is passed along.
                    if (IsUserSelectedPath(path, isFolder, userSelected))
                    {

                        //无论是文件，上级目录还是下级目录都要包含进来
                        if (isFolder)
                        {
                            // Adds the files below the matched folder; the folder itself gets no
                            // entry of its own.
                            AddFolderToList(child, filesList);
                        }
                        else
                        {
                            NorveTor.Models.RestoreFile restoreFile = ToRestoreFile(path, child);
                            filesList.Add(restoreFile);
                        }
                    }
                    else
                    {
                        //只有目录有下级目录
                        if (isFolder)
                        {
                            EnumSelectedFiles(userSelected, filesList, child);
                        }
                    }

                    // Moves to the next sibling; the loop ends when there is none.
                    child = GetBrotherNode(child);
                } while (null != child);
            }
        }

        /// <summary>
        /// Adds every file beneath item at any depth with no selection test; folders produce no
        /// entries and are only descended into.
        /// </summary>
        private static void AddFolderToList(IFileBackupItem item, IList<NorveTor.Models.RestoreFile> filesList)
        {
            IFileBackupItem child = GetFristChild(item);
            if (null != child)
            {
                do
                {

                    string path = GetPath(child);
                    if (GetIsFolder(child))
                    {
                        AddFolderToList(child, filesList);
                    }
                    else
                    {
                        NorveTor.Models.RestoreFile restoreFile = ToRestoreFile(path, child);
                        filesList.Add(restoreFile);
                    }

                    child = GetBrotherNode(child);
                } while (null != child);
            }
        }

        /// <summary>
        /// Builds a restore entry from the caller's path plus the modified time, creation time and
        /// actual size read from the engine node.
        /// </summary>
        private static NorveTor.Models.RestoreFile ToRestoreFile(string filePath, IFileBackupItem item)
        {
            var file = new NorveTor.Models.RestoreFile() { FilePath = filePath };
            file.ModifiedTimeUTC = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATEUTC);
            file.CreateTimeUTC = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATEUTC);
            file.FileSize = item.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ACTUALSIZE);

            return file;
        }

        /// <summary>
        /// Returns true at the first selection that matches and false when none does, including
        /// when userSelected is empty.
        /// </summary>
        private static bool IsUserSelectedPath(string path,
            bool isFolder,
            List<NorveTor.Models.RestoreFile> userSelected)
        {
            bool isSelectedPath = false;
            foreach (var item in userSelected)
            {
                if (isFolder)
                {
                    // Folder paths are compared with the directory helper rather than a plain
                    // string compare.
                    if (PathHelper.IsDirEqual(path, item.FilePath))
                    {
                        isSelectedPath = true;
                    }
                }
                else
                {
                    // Files match only by full path, ignoring case, so a file under a selected
                    // folder does not match here by itself.
                    if (string.Compare(path, item.FilePath, true) == 0)// file name is case insensitive
                    {
                        isSelectedPath = true;
                    }
                }

                if (isSelectedPath)
                {
                    break;
                }
            }

            return isSelectedPath;
        }

        /// <summary>
        /// Reads the last backup tree file properties from the job data; when both name and path
        /// exist it stores them on the job and registers a restore point.
        /// </summary>
        private static void MigrateHDDRestorePoint(string nbiPath, NorveTor.Models.BackupJob bkJob, IJobData jobData)
        {
            string lastBackupFileName = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_NAME);
            string lastBackupFileGuid = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_GUID);
            string lastBackupFilePath = jobData.GetProperty(NBEngineLib.NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_TREE_FILE_PATH);

            if (string.IsNullOrEmpty(lastBackupFileName) || string.IsNullOrEmpty(lastBackupFilePath))
            {
                // Without a tree file name and path there is nothing to point a restore point at,
                // so none is created.
                return;
            }

            bkJob.LastBackupFile = new NorveTor.Models.LastBackupFile();
            bkJob.LastBackupFile.GUID = lastBackupFileGuid;
            // Name is the tree file path's name without extension, as in InternalParseOldJob.
            bkJob.LastBackupFile.Name = System.IO.Path.GetFileNameWithoutExtension(lastBackupFilePath);
            bkJob.LastBackupFile.NbixName = lastBackupFileName;
            bkJob.LastBackupFile.NbixFilePath = lastBackupFilePath;

            // Registration uses the LastBackupFile set just above, so these assignments must come
            // first.
            DataManager.RestorePointManager.CreateRestorePoint(bkJob);
        }

        /// <summary>
        /// Copies the .nbi file into the restore point folder under the same file name; unlike the
        /// disk branch, it registers no restore point.
        /// </summary>
        private static void MigrateODDRestorePoint(string nbiPath, NorveTor.Models.BackupJob bkJob, IJobData jobData)
        {
            string fileName = System.IO.Path.GetFileName(nbiPath);
            string nbixFilePath = System.IO.Path.Combine(FolderDefine.RestorePointFolder, fileName);

            // A file already at the target is kept as is and only a warning is logged.
            if (File.Exists(nbixFilePath))
            {
                BackItUp.NLogger.LogHelper.DefaultLogger.WarnFormat("File already existed at restore point folder.{0}", nbixFilePath);
                return;
            }

            try
            {
                File.Copy(nbiPath, nbixFilePath, true);
            }
            catch (Exception ex)
            {
                // Copy failures are logged and not rethrown, so MigrateOldJobFile still returns
                // the job.
                BackItUp.NLogger.LogHelper.DefaultLogger.Error("File.Copy Failed", ex);
            }
        }


        /// <summary>
        /// Collects the backed-up files from the job's tree and, if there are any, writes an nbix
        /// file describing them into the restore point folder and registers a restore point.
        /// </summary>
        private static void MigrateOnlineRestorePoint(string nbiPath, NorveTor.Models.BackupJob bkJob, IJobData jobData)
        {
            string fileName = System.IO.Path.GetFileName(nbiPath);
            string fileNameWithoutEx = System.IO.Path.GetFileNameWithoutExtension(nbiPath);

            IFileBackupItem node = null;

            IList<NorveTor.JsonModel.JsonFileInfo> jsonFileList = new List<NorveTor.JsonModel.JsonFileInfo>();

              // The job data GUID becomes both header GUIDs when a new LastBackupFile is built.
              string jobGUID = jobData.GetProperty(NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_GUID);

            try
            {
                node = jobData.GetCollection(NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_FILEBACKUPITEM) as NBEngineLib.IFileBackupItem;
                if (null != node)
                {
                    EnumBackedupFiles(node, jsonFileList);
                }
            }
            catch (Exception ex)
            {
                BackItUp.NLogger.LogHelper.DefaultLogger.Error("FillOnlineLastBackup Failed", ex);
            }

            // With no backed-up files nothing is written and the job is left unchanged.
            if (jsonFileList.Count > 0)
            {
                try
                {
                    // A LastBackupFile is rebuilt when it is missing, has no path, or names a file
                    // that does not exist; the new name follows the .nbi file, so Job1.nbi gives
                    // Job1.nbix.
                    if (null == bkJob.LastBackupFile || string.IsNullOrEmpty(bkJob.LastBackupFile.NbixFilePath) || !File.Exists(bkJob.LastBackupFile.NbixFilePath))
                    {
                        bkJob.LastBackupFile = new NorveTor.Models.LastBackupFile();
                        bkJob.LastBackupFile.GUID = jobGUID;
                        bkJob.LastBackupFile.Name = fileNameWithoutEx;
                        string nbixName = fileNameWithoutEx + ".nbix";
                        bkJob.LastBackupFile.NbixName = nbixName;
                        bkJob.LastBackupFile.NbixFilePath = System.IO.Path.Combine(FolderDefine.RestorePointFolder, nbixName);
                    }

                    // An existing nbix is never overwritten; this holds both when LastBackupFile
                    // already pointed at a file and when the derived name is already taken.
                    if (!File.Exists(bkJob.LastBackupFile.NbixFilePath))
                    {
                        // The same GUID is passed as both current and backup GUID, so the header
                        // GUIDs match; if it is empty, two different new GUIDs are generated.
                        NorveTor.JsonModel.NbixJsonWrite nbix = InitializeNbixJsonWrite(bkJob, bkJob.LastBackupFile.GUID, bkJob.LastBackupFile.GUID, 
                            jsonFileList);
                        nbix.Serial(bkJob.LastBackupFile.NbixFilePath);

                        // The restore point is registered only after the nbix file has been
                        // written.
                        DataManager.RestorePointManager.CreateRestorePoint(bkJob);
                    }
                    else
                    {
                        BackItUp.NLogger.LogHelper.DefaultLogger.DebugFormat("MigrateOnlineRestorePoint Nbix file already existed, {0}", bkJob.LastBackupFile.NbixFilePath);
                    }
                }
                catch (Exception ex)
                {
                    BackItUp.NLogger.LogHelper.DefaultLogger.Error("MigrateOnlineRestorePoint Failed", ex);
                }
            }
        }

        /// <summary>
        /// Depth-first walk that descends into every folder and adds only files whose backed-up
        /// flag is set; folders themselves add no entries.
        /// </summary>
        internal static void EnumBackedupFiles(IFileBackupItem item, IList<NorveTor.JsonModel.JsonFileInfo> jsonFileList)
        {

            IFileBackupItem child = GetFristChild(item);
            if (null != child)
            {
                do
                {
                    if (GetIsFolder(child))
                    {
                        EnumBackedupFiles(child, jsonFileList);
                    }
                    else
                    {
                        // TargetID takes the backup path, while FullPath below takes the source
                        // path from GetPath.
                        string path = GetBackupPath(child);
                        bool isBackuped = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_BACKEDUP);
                        if (isBackuped)
                        {
                            // Both UTC and local times are read, so the nbix entry carries each
                            // form.
                            DateTime fileLastWriteTimeUTC = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATEUTC);
                            DateTime fileLastWriteTime = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATE);

                           
                            DateTime fileCreateTimeUTC = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATEUTC);
                            DateTime fileCreateTime = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATE);

                            NorveTor.JsonModel.JsonFileInfo jsonFileInfo = new NorveTor.JsonModel.JsonFileInfo();
                            jsonFileInfo.FullPath = GetPath(child);
                            jsonFileInfo.Name = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_WINNAME);
                            jsonFileInfo.Size = child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ACTUALSIZE);
                            jsonFileInfo.TargetID = path;
                            jsonFileInfo.CreateStr = NorveTor.JsonModel.JsonFileInfo.FormatDateTime(fileCreateTime);
                            jsonFileInfo.LastWStr = NorveTor.JsonModel.JsonFileInfo.FormatDateTime(fileLastWriteTime);
                            jsonFileInfo.LastWUTCStr= NorveTor.JsonModel.JsonFileInfo.FormatDateTime(fileLastWriteTimeUTC);
                            // Last access times are not read from the node, so both are filled
                            // with the minimum time string.
                            jsonFileInfo.LastAStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                            jsonFileInfo.LastAUTCStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                            // Attributes are stored as an int in the JSON entry.
                            jsonFileInfo.Attr = (int)child.GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ATTRIBUTES);

                            jsonFileList.Add(jsonFileInfo);
                        }
                    }

                    child = GetBrotherNode(child);
                } while (null != child);
            }
        }

        /// <summary>
        /// Fills the nbix header from the product and the job's major and minor versions, then
        /// groups the files under their parent folders. An empty GUID argument is replaced by a
        /// newly generated one.
        /// </summary>
        private static NorveTor.JsonModel.NbixJsonWrite InitializeNbixJsonWrite(NorveTor.Models.BackupJob bkJob, 
            string currentGUID,
            string backupGUID,
            IList<NorveTor.JsonModel.JsonFileInfo> jsonFileList)
        {
            NorveTor.JsonModel.NbixJsonWrite nbix = new NorveTor.JsonModel.NbixJsonWrite(null);
            nbix.NbixHeader.Header.Product = Utility.GetProductVersion();
            nbix.NbixHeader.Header.Major = bkJob.Version;
            nbix.NbixHeader.Header.Minor = bkJob.MinorVersion;

            if (string.IsNullOrEmpty(currentGUID))
            {
                currentGUID = System.Guid.NewGuid().ToString();
            }

            nbix.NbixHeader.Header.Guid = currentGUID.ToString();
            nbix.NbixHeader.Header.JobGuid = bkJob.JobID;

            if (string.IsNullOrEmpty(backupGUID))
            {
                backupGUID = System.Guid.NewGuid().ToString();
            }

            nbix.NbixHeader.Header.BackupGuid = backupGUID.ToString();
            nbix.NbixCopyRightDescriptor.Copyright = Utility.GetProductCopyright();

            // Keys are lower-cased folder paths, so folders differing only in case share one
            // entry.
            Dictionary<string, NorveTor.JsonModel.FolderInfo> dicFolders = new Dictionary<string, NorveTor.JsonModel.FolderInfo>();
            foreach (NorveTor.JsonModel.JsonFileInfo item in jsonFileList)
            {
                // Each file goes into its parent directory's entry, which is created along with
                // any missing ancestors.
                NorveTor.JsonModel.FolderInfo folder = RestorePointMigration.GetAndCreateFolderInfo(System.IO.Path.GetDirectoryName(item.FullPath), dicFolders);
                if (null != folder)
                {
                    folder.FileSystemInfos.Add(item);
                }
            }
            // Ordering by key puts each parent before its children, since a parent's key is a
            // prefix of theirs, as in d: before d:\docs before d:\docs\sub.
            foreach (KeyValuePair<string, NorveTor.JsonModel.FolderInfo> item in (from f in dicFolders
                                                                                 orderby f.Key ascending
                                                                                 select f))
            {
                nbix.NbixFolderList.Add(item.Value);
            }

            return nbix;
        }

        /// <summary>
        /// Returns the folder map entry for folder, creating it and any missing ancestors first.
        /// Root paths lose their trailing backslash, so C:\ and C: both map to key c:, and
        /// D:\Docs\Sub maps to d:\docs\sub.
        /// </summary>
        public static NorveTor.JsonModel.FolderInfo GetAndCreateFolderInfo(string folder, System.Collections.Generic.Dictionary<string, NorveTor.JsonModel.FolderInfo> dicFolders)
        {
            NorveTor.JsonModel.FolderInfo folderInfo = null;
            if (string.Compare(System.IO.Path.GetPathRoot(folder), folder, true) == 0)
            {
                folder = folder.TrimEnd('\\');
            }
            string key = folder.ToLower();
            if (!dicFolders.ContainsKey(key))
            {
                RestorePointMigration.CreateFolderInfo(folder, dicFolders);
            }
            // Checked again because the entry is expected to exist once CreateFolderInfo has run;
            // otherwise null is returned.
            if (dicFolders.ContainsKey(key))
            {
                folderInfo = dicFolders[key];
            }

            return folderInfo;
        }

        /// <summary>
        /// Recursively adds folder and each missing ancestor to the map and links each new folder
        /// as a child entry of its parent. Starting from an empty map, D:\Docs\Sub first creates
        /// the parent D:\Docs, which in turn creates the root D:, so the map gets d:, then d:\docs
        /// with a Docs entry under d:, then d:\docs\sub with a Sub entry under d:\docs.
        /// </summary>
        public static void CreateFolderInfo(string folder, System.Collections.Generic.Dictionary<string, NorveTor.JsonModel.FolderInfo> dicFolders)
        {
            NorveTor.JsonModel.FolderInfo currentFolderInfo = new NorveTor.JsonModel.FolderInfo();
            // Name keeps the original case even though the map key is lower-cased.
            currentFolderInfo.Name = folder;
            // The trimmed root is compared with folder to tell whether folder is itself a drive
            // root.
            string preFolder = System.IO.Path.GetPathRoot(folder);
            preFolder = preFolder.TrimEnd('\\');
            if (preFolder == folder)
            {
                // A root is added once and gets no parent link; if it is already present, nothing
                // is added.
                if (!dicFolders.ContainsKey(preFolder.ToLower()))
                {
                    dicFolders.Add(preFolder.ToLower(), currentFolderInfo);
                    return;
                }
            }
            else
            {
                string folderName = System.IO.Path.GetFileName(folder);
                string preDirectory = System.IO.Path.GetDirectoryName(folder);
                // Like folder keys, a root parent is trimmed, so D:\ becomes D: before lookup.
                if (System.IO.Path.GetPathRoot(preDirectory) == preDirectory)
                {
                    preDirectory = preDirectory.TrimEnd('\\');
                }
                // The parent is created before this folder, so the link added below always has a
                // target.
                if (!dicFolders.ContainsKey(preDirectory.ToLower()))
                {
                    RestorePointMigration.CreateFolderInfo(preDirectory, dicFolders);
                }
                if (!dicFolders.ContainsKey(folder.ToLower()))
                {
                    dicFolders.Add(folder.ToLower(), currentFolderInfo);
                }
                // The folder is also listed inside its parent as a child entry with size 0,
                // attribute value 16 and minimum time strings.
                NorveTor.JsonModel.JsonFileInfo prevFolderInfo = new NorveTor.JsonModel.JsonFileInfo();
                prevFolderInfo.Name = folderName;
                prevFolderInfo.Size = 0L;
                prevFolderInfo.Attr = 16;
                prevFolderInfo.CreateStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                prevFolderInfo.LastWStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                prevFolderInfo.LastWUTCStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                prevFolderInfo.LastAStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                prevFolderInfo.LastAUTCStr = NorveTor.JsonModel.JsonFileInfo.MINI_TIME_STRING;
                // Adds the child entry each time this branch runs, even when the folder's own map
                // entry already existed.
                if (dicFolders.ContainsKey(preDirectory.ToLower()))
                {
                    dicFolders[preDirectory.ToLower()].FileSystemInfos.Add(prevFolderInfo);
                }
            }
        }
    }
}
