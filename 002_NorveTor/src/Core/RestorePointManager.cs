/*
 * Keeps the catalog of restore points, which are job snapshot files in the restore-point folder.
 * CreateRestorePoint writes a snapshot through the shared JobLoader. LoadAllRestorePoint first
 * makes one group per non-online job from the job manager. FillRestorePointList then scans the
 * folder, parses each snapshot with LoadRestorePoint and adds it to the group with the same JobID,
 * creating a group when none matches. Online jobs are added last, each as a group holding only
 * itself. The delete methods remove or move files whose names match a job, and the two merge
 * methods fold one given job into a freshly loaded list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alphaleonis.Win32.Filesystem;

using BackItUp.NLogger;

using NorveTor.Error;
using NorveTor.Migration;
using NorveTor.Models;

using Utilities.Common;


namespace NorveTor.Core
{
    /// <summary>
    /// Its only state is the JobLoader instance, used both to save snapshots and to parse
    /// new-format ones.
    /// </summary>
    public class RestorePointManager
    {
        /// <summary>
        /// Returns the JobLoader's Save result. It returns false for a null job, or when neither
        /// naming rule applies and no path is built.
        /// </summary>
        public bool CreateRestorePoint(BackupJob bkJob)
        {
            LogHelper.UILogger.InfoFormat("RestorePointManager:CreateRestorePoint, Job={0}", bkJob);
            if (bkJob == null)
            {
                return false;
            }
            // Stays empty when the job is not a copy backup and has no last backup file with a
            // non-empty NbixName; that case falls through to return false.
            var cmpPath = string.Empty;
            if (bkJob.ExtendJobTarget.IsCopyBackup)
            {
                // Copy backups are named by JobID, so every save of one copy job targets the same
                // path, for example "J1.nbi" for JobID "J1".
                var fileName = bkJob.JobID + ".nbi";
                cmpPath = Path.Combine(FolderDefine.RestorePointFolder, fileName);
            }
            else if (bkJob.LastBackupFile != null && !string.IsNullOrEmpty(bkJob.LastBackupFile.NbixName))
            {
                // The branch is entered on NbixName, but the file name is built from
                // LastBackupFile.Name; a last backup named "B7" gives "B7.nbi".
                var fileName =
                    bkJob.LastBackupFile
                         .Name
                  + ".nbi";
                cmpPath = Path.Combine(FolderDefine.RestorePointFolder, fileName);
            }

            if (!string.IsNullOrEmpty(cmpPath))
            {
                LogHelper.UILogger.InfoFormat("Save RestorePoint to Path {0}", cmpPath);
                return _jobLoader.Save(bkJob, cmpPath);
            }

            return false;
        }

        /// <summary>
        /// 加载还原点信息
        /// 程序启动的时候才调用。
        /// </summary>
        public IList<RestorePoint> LoadAllRestorePoint(ref bool isCancel)
        {
            // The groups are built in a fixed order: job-manager groups, then scanned snapshots,
            // then online jobs. isCancel is only read here and in FillRestorePointList. When it is
            // true the scan stops early, and whatever was gathered so far is returned.
            LogHelper.UILogger.Debug("Load All Restore Point Start");
            var restorePointList = new List<RestorePoint>();
            var jobs = DataManager.UIJobManagerInstance.BackupJobList;
            
            // Every target other than Online becomes a group here, including hard disk, removable
            // disk and network storage.
            var RemovableDiskAndLocalAndNetworkTypeJobs = jobs.Where(item => item.JobTarget != JobTarget.Online).ToList();

            //把本地备份计划作为还原点，不和本地备份计划相关的，作为临时还原点
            RemovableDiskAndLocalAndNetworkTypeJobs.ForEach(job =>
            {
                var restorePoint = new RestorePoint
                {
                    BackupJob = job
                };
                restorePointList.Add(restorePoint);
            });
            // Runs before the online groups are added, so its JobID search only meets the groups
            // made above and the ones it creates itself.
            FillRestorePointList(restorePointList, ref isCancel);

            //保存所有Online类型的job
            var onlineTypeJobs = jobs.Where(item => item.JobTarget == JobTarget.Online).ToList();

            // Online jobs get no snapshot files from the folder. Each group lists the job itself,
            // so it has one entry.
            onlineTypeJobs.ForEach(job =>
            {
                var restorePoint = new RestorePoint
                {
                    BackupJob = job
                };
                restorePoint.RestorePointList.Add(job);
                restorePointList.Add(restorePoint);
            });

            LogHelper.UILogger.Debug("Load All Restore Point End");
            return restorePointList;
        }



        /// <summary>
        /// Builds a new backup job named after loginEmail, with that e-mail and the given online
        /// target, and wraps it in a RestorePoint. A second, separate job with the same JobID,
        /// name, e-mail and target becomes the group's only entry. Callers use it when no existing
        /// online group has the same e-mail.
        /// </summary>
        private static RestorePoint CreateTempOnlineRestorePoint(string loginEmail, OnlineTarget onlineTarget)
        {
            var bkJob = Job.CreateNewJob(JobType.Backup) as BackupJob;
            bkJob.JobName = loginEmail;
            bkJob.Option.OnlineUserEmail = loginEmail;
            bkJob.JobTarget = JobTarget.Online;
            bkJob.ExtendJobTarget.OnlineTarget
                = onlineTarget;

            var restorePoint = new RestorePoint
            {
                BackupJob = bkJob
            };
            // The entry copies JobID and name from the group's job, so lookups by JobID find both
            // objects.
            var onlineTask = Job.CreateNewJob(JobType.Backup) as BackupJob;
            onlineTask.JobID = restorePoint.BackupJob.JobID;
            onlineTask.JobName = restorePoint.BackupJob.JobName;
            onlineTask.Option.OnlineUserEmail = loginEmail;
            onlineTask.JobTarget = JobTarget.Online;
            onlineTask.ExtendJobTarget.OnlineTarget
                = onlineTarget;
            restorePoint.RestorePointList.Add(onlineTask);

            return restorePoint;
        }

        /// <summary>
        /// Adds each non-online snapshot in the restore-point folder to restorePointList, in the
        /// order GetFiles returns the files. Matching is by JobID against groups already in the
        /// list, including groups created earlier in the same scan.
        /// </summary>
        private void FillRestorePointList(IList<RestorePoint> restorePointList, ref bool isCancel)
        {
            LogHelper.UILogger.Debug("Fill Restore Point List");
            var nbDirInfo = new DirectoryInfo(FolderDefine.RestorePointFolder);
            var searchPatten = "*.nbi";
            // The outer try covers listing the folder: on failure it logs and leaves the list as
            // it was. The inner try covers one file, so an unreadable snapshot is logged and the
            // scan moves on to the next file.
            try
            {
                FileInfo[] files = nbDirInfo.GetFiles(searchPatten);
                if (files != null)
                {
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            // Checked before each file is parsed, so cancelling stops the scan at
                            // the next file.
                            if (isCancel)
                            {
                                break;
                            }

                            // nbix文件也会被查询到。
                            if (string.Compare(file.Extension, ".nbix", true) == 0)
                            {
                                continue;
                            }

                            LogManager.DefaultLogger.DebugFormat("Find one  Restore Point:{0}", file.FullName);
                            Job job = LoadRestorePoint(file.FullName);
                            if (job != null)
                            {
                                // Records where the snapshot was read from; DeleteRestorePoint and
                                // VirtualDeleteRestorePoint find the files to remove through
                                // JobFilePath.
                                job.JobFilePath = file.FullName;
                                if (job.Type == JobType.Backup)
                                {
                                    var curJob = job as BackupJob;
                                    if (curJob != null &&
                                        curJob.JobTarget != JobTarget.Online) //不再加载online类型的备份点
                                    {
                                        RestorePoint ret = null;
                                        // Linear search in which the first group with an equal
                                        // JobID wins. If cancel trips inside this loop, ret stays
                                        // null and a new group is made for this file; the outer
                                        // loop then stops at its next check.
                                        foreach (RestorePoint rt in restorePointList)
                                        {
                                            if (isCancel)
                                            {
                                                break;
                                            }

                                            if (rt.BackupJob.JobID == job.JobID)
                                            {
                                                ret = rt;
                                                break;
                                            }
                                        }

                                        // A snapshot whose JobID matches no group becomes its own
                                        // group, with the snapshot as the group's job. Later
                                        // snapshots with the same JobID join that group.
                                        if (ret == null)
                                        {
                                            ret = new RestorePoint
                                            {
                                                BackupJob = curJob
                                            };
                                            restorePointList.Add(ret);
                                        }
                                        else
                                        {
                                            //用最新job的名字代替restointpoint中旧的名字.
                                            curJob.JobName = ret.BackupJob?.JobName;
                                        }

                                        // Also runs for a newly created group, so such a group
                                        // holds the same object as its BackupJob and as its first
                                        // entry.
                                        ret.RestorePointList.Add(curJob);
                                    }
                                }

                                LogManager.DefaultLogger.DebugFormat("Load one  Restore Point:{0}", job);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.DefaultLogger.ErrorFormat("Load one  Restore Point Failed", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.DefaultLogger.ErrorFormat("Load one  Restore Point Failed 2", ex);
            }
        }

        /// <summary>
        /// Parses a snapshot file with the old-format migration parser or with the JobLoader, then
        /// tries to point a moved backup at its new location. A null result from parsing is
        /// returned unchanged. Exceptions from opening or parsing the file reach the caller.
        /// </summary>
        public Job LoadRestorePoint(string filePath)
        {
            Job job = null;
            // IsOldJobFormat opens the file itself, so a missing or locked file throws here,
            // before either parser runs.
            if (IsOldJobFormat(filePath))
            {
                LogManager.DefaultLogger.Debug("Is Old Restore Point, call RestorePointMigration.ParseOldRestorePoint");
                job = RestorePointMigration.ParseOldJob(filePath);
            }
            else
            {
                job = _jobLoader.Load(filePath);
            }

            // A null job passes through without change, because the is-pattern test fails on null.
            CheckAndModifyTargetFolder(job, filePath);
            return job;
        }

        /// <summary>
        /// Only acts on hard disk, network storage and removable disk jobs whose recorded nbix path
        /// is set but no longer exists. Three relocations are tried in order, each only if the ones
        /// before found nothing. First, swap the old root for the root of the snapshot's location.
        /// Second, look for the same nbix file name beside the snapshot. Third, match volume serial
        /// numbers through CheckAndRemapLastBackupFile.
        /// </summary>
        private void CheckAndModifyTargetFolder(Job job, string filePath)
        {
            if (job is BackupJob bkJob)
            {
                if (bkJob.JobTarget == JobTarget.HardDisk ||
                    bkJob.JobTarget == JobTarget.LocalNetworkStorage ||
                    bkJob.JobTarget == JobTarget.RemovableDisk)
                {
                    if (bkJob.LastBackupFile != null)
                    {
                        if (!string.IsNullOrEmpty(bkJob.LastBackupFile.NbixFilePath) &&
                            !File.Exists(bkJob.LastBackupFile.NbixFilePath))
                        {
                            var isFound = false;

                            // Both roots come from GetRootFolder, so a drive path yields something
                            // like "D:\", and a network path yields the result of
                            // Utility.GetNetworkPathFolderName.
                            var curRootFolder = GetRootFolder(filePath);
                            var lastBackupFileRootFolder = GetRootFolder(bkJob.LastBackupFile.NbixFilePath);
                            if (string.Compare(curRootFolder, lastBackupFileRootFolder, true) != 0)
                            {
                                // Snapshot E:\Backup\a.nbi with recorded nbix D:\Backup\J\x.nbix
                                // and target D:\Backup\J gives roots "E:\" and "D:\". The
                                // candidates become E:\Backup\J\x.nbix and E:\Backup\J. Replace
                                // swaps every occurrence of the root text, not only the leading
                                // one.
                                var newFilePath = bkJob.LastBackupFile.NbixFilePath.Replace(
                                    lastBackupFileRootFolder,
                                    curRootFolder);

                                var newTargetDir = bkJob.TargetPath.Replace(
                                    lastBackupFileRootFolder,
                                    curRootFolder);
                                // The job is changed only when both the nbix file and the target
                                // folder exist under the new root; otherwise both paths stay as
                                // they were.
                                if (File.Exists(newFilePath) && Directory.Exists(newTargetDir))
                                {
                                    bkJob.LastBackupFile.NbixFilePath = newFilePath;
                                    bkJob.TargetPath = newTargetDir;
                                    isFound = true;
                                }
                            }

                            if (!isFound)
                            {
                                // Covers a snapshot kept inside the backup folder itself. Snapshot
                                // F:\Copy\a.nbi with recorded nbix D:\Backup\x.nbix checks
                                // F:\Copy\x.nbix, and if that exists the target becomes F:\Copy.
                                var nbixDir = Path.GetDirectoryName(filePath);
                                var newNbixFilePath =
                                    Path.Combine(
                                        nbixDir,
                                        Path.GetFileName(bkJob.LastBackupFile.NbixFilePath));
                                if (File.Exists(newNbixFilePath))
                                {
                                    bkJob.LastBackupFile.NbixFilePath = newNbixFilePath;
                                    bkJob.TargetPath = nbixDir;
                                    isFound = true;
                                }
                            }


                            if (!isFound)
                            {
                                //有可能提供的nbx或者nbi的位置不是备份目录，或者备份目录下的最后备份nbi改名了。
                                //我们尝试搜索，看一下当前备份目录下是否存在最后一个nbi文件。
                                CheckAndRemapLastBackupFile(bkJob);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the network folder name for network paths, and otherwise the drive root such as
        /// "C:\" from Directory.GetDirectoryRoot. Results are compared case-insensitively and used
        /// as Replace text, so both paths must be reduced the same way.
        /// </summary>
        private string GetRootFolder(string filePath)
        {
            var curRootFolder = string.Empty;
            if (Utility.IsNetworkPath(filePath))
            {
                curRootFolder = Utility.GetNetworkPathFolderName(filePath);
            }
            else
            {
                curRootFolder = Directory.GetDirectoryRoot(filePath);
            }

            return curRootFolder;
        }

        /// <summary>
        /// Parses a snapshot the same way as LoadRestorePoint but skips relocation, so the stored
        /// paths are kept even if the backup has moved.
        /// </summary>
        public Job LoadJob(string filePath)
        {
            Job job = null;
            if (IsOldJobFormat(filePath))
            {
                LogManager.DefaultLogger.Debug("Is Old Restore Point, call RestorePointMigration.ParseOldRestorePoint");
                job = RestorePointMigration.ParseOldJob(filePath);
            }
            else
            {
                job = _jobLoader.Load(filePath);
            }

            return job;
        }

        /// <summary>
        /// Reads the file as UTF-8 and looks only at its second line; the first line is read and
        /// discarded. It returns true only when that line equals "&lt;BackupCatalog&gt;", ignoring
        /// case. A null or empty path returns false without opening anything, while a path to a
        /// missing file throws from File.OpenText.
        /// </summary>
        public static bool IsOldJobFormat(string filePath) //存在压缩的NBI Xml格式(以BackupCatalog标签开始)
            // <BackupCatalog>
            // <BackupCatalogs>
            // <ArrayOfBackupJob xmlns=
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var ret = false;
            using (var sr = File.OpenText(filePath, Encoding.UTF8))
            {
                sr.ReadLine();
                // A file with fewer than two lines gives null here and counts as the new format.
                var line = sr.ReadLine();
                if (line != null)
                {
                    // The whole line must match. "<BackupCatalogs>", leading spaces or an
                    // attribute on the tag all give false.
                    if (string.Compare(line, "<BackupCatalog>", true) == 0)
                    {
                        ret = true;
                    }
                }

                sr.Close();
            }

            return ret;
        }

        /// <summary>
        /// Moves every file in the restore-point folder whose name, minus extension, equals that of
        /// JobFilePath into the virtual-deleted folder. For example, a JobFilePath ending in
        /// abc.nbi moves both abc.nbi and abc.nbix. It returns true when nothing matched as well.
        /// JobID must be non-empty, though matching uses only the file name.
        /// </summary>
        public bool VirtualDeleteRestorePoint(BackupJob bkJob)
        {
            if (bkJob == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(bkJob.JobID))
            {
                return false;
            }

            LogManager.DefaultLogger.DebugFormat("VirtualDeleteRestorePoint, Job:{0}", bkJob);
            var nbDirInfo = new DirectoryInfo(FolderDefine.RestorePointFolder);
            var nbDestDir = FolderDefine.VirtualDeletedRestorePoint;
            var files = nbDirInfo.GetFiles();
            if (files == null)
            {
                return false;
            }

            // The job's own snapshot file must still exist; if it does not, nothing is moved and
            // the result is false.
            var nbFileInfo = new FileInfo(bkJob.JobFilePath);
            if (!nbFileInfo.Exists)
            {
                return false;
            }

            var oldFileName = Path.GetFileNameWithoutExtension(nbFileInfo.Name);
            foreach (var file in files)
            {
                // The name comparison is exact and case-sensitive, unlike the JobID substring
                // matches in the delete-all methods.
                if (Path.GetFileNameWithoutExtension(file.Name) != oldFileName)
                {
                    continue;
                }

                try
                {
                    LogManager.DefaultLogger.DebugFormat("Find one restore point, move it, Path:{0}", file.FullName);

                    // GetAwaiter().GetResult() blocks until the move finishes and rethrows the
                    // task's own exception rather than an AggregateException.
                    FileSystemHelper.MoveFileAsync(
                                                      file.FullName,
                                                      Path.Combine(nbDestDir, file.Name))
                                    .GetAwaiter()
                                    .GetResult();
                }
                catch (Exception ex)
                {
                    LogManager.DefaultLogger.Error("Move Restore Point Failed", ex);

                    // The first failed move ends the loop with false. Files moved before it stay
                    // in the virtual-deleted folder.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same name matching and preconditions as VirtualDeleteRestorePoint, but deletes
        /// the files permanently. It returns false on the first failed delete and leaves any
        /// earlier deletions in place.
        /// </summary>
        public bool DeleteRestorePoint(BackupJob bkJob)
        {
            if (bkJob == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(bkJob.JobID))
            {
                return false;
            }

            LogManager.DefaultLogger.DebugFormat("DeleteRestorePoint, Job:{0}", bkJob);
            var nbDirInfo = new DirectoryInfo(FolderDefine.RestorePointFolder);
            var files = nbDirInfo.GetFiles();
            if (files == null)
            {
                return false;
            }

            var nbFileInfo = new FileInfo(bkJob.JobFilePath);
            if (!nbFileInfo.Exists)
            {
                return false;
            }

            var oldFileName = Path.GetFileNameWithoutExtension(nbFileInfo.Name);
            foreach (var file in files)
            {
                if (Path.GetFileNameWithoutExtension(file.Name) != oldFileName)
                {
                    continue;
                }

                try
                {
                    LogManager.DefaultLogger.DebugFormat("Find one restore point, delete it, Path:{0}", file.FullName);

                    File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    LogManager.DefaultLogger.Error("Delete Restore Point Failed", ex);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes every restore-point file whose name contains the JobID anywhere, ignoring case,
        /// then applies the same rule to the virtual-deleted folder. Copy-backup snapshots, named
        /// JobID.nbi by CreateRestorePoint, always match. Other snapshots match only if their last
        /// backup name includes the JobID. A failed delete is logged and the loop goes on.
        /// </summary>
        public void DeleteAllRestorePoint(BackupJob bkJob)
        {
            if (bkJob == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(bkJob.JobID))
            {
                return;
            }

            LogManager.DefaultLogger.DebugFormat("DeleteAllRestorePoint, Job:{0}", bkJob);
            var nbDirInfo = new DirectoryInfo(FolderDefine.RestorePointFolder);
            var files = nbDirInfo.GetFiles();
            if (files != null)
            {
                foreach (var file in files)
                {
                    try
                    {
                        if (file.Name.IndexOf(bkJob.JobID, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogManager.DefaultLogger.DebugFormat(
                                "Find one restore point, delete it, Path:{0}",
                                file.FullName);

                            File.Delete(file.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("delete Restore Point Failed", ex);
                    }
                }
            }

            //从虚拟删除中找一下，看有没有此备份计划的还原点，如果有，也删掉。
            DeleteAllVirtualDeletedRestorePoint(bkJob);
        }

        public void DeleteAllVirtualDeletedRestorePoint(BackupJob bkJob)
        {
            DeleteAllRestorePointByFolder(bkJob, FolderDefine.VirtualDeletedRestorePoint);
        }

        /// <summary>
        /// Same substring rule as DeleteAllRestorePoint, applied to any folder. A null job, empty
        /// JobID or empty folder does nothing. Listing happens outside the per-file try, so an
        /// error while listing the folder reaches the caller.
        /// </summary>
        private void DeleteAllRestorePointByFolder(BackupJob bkJob, string folder)
        {
            if (bkJob == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(bkJob.JobID))
            {
                return;
            }

            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            LogManager.DefaultLogger.DebugFormat(
                @"DeleteAllRestorePointByFolder,Folder:{0}, Job:{1}",
                folder,
                bkJob);
            var nbDirInfo = new DirectoryInfo(folder);
            var files = nbDirInfo.GetFiles();
            if (files != null)
            {
                foreach (var file in files)
                {
                    try
                    {
                        if (file.Name.IndexOf(bkJob.JobID, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogManager.DefaultLogger.DebugFormat(
                                "Find one restore point, delete it, Path:{0}",
                                file.FullName);

                            File.Delete(file.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("delete Restore Point Failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the backup data itself under TargetPath, not snapshots. Top-level subfolders
        /// whose names contain the JobID are deleted with all their contents, then top-level files
        /// matched the same way. Matching ignores case and accepts the JobID anywhere in the name;
        /// for example, JobID "ab12" matches both "ab12_full" and "xab12". Each failure is logged
        /// and the loop continues.
        /// </summary>
        public void DeleteBackUpData(BackupJob bkJob)
        {
            if (bkJob == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(bkJob.JobID) || string.IsNullOrEmpty(bkJob.TargetPath))
            {
                return;
            }

            LogManager.DefaultLogger.DebugFormat("DeleteBackUpData, Job:{0}", bkJob);

            //在线备份不提供此操作
            if (bkJob.JobTarget == JobTarget.Online || bkJob.JobTarget == JobTarget.OpticalDisk)
            {
                LogManager.DefaultLogger.Debug("JobTarget == Online or OpticalDisk, ignore the operation.");
                return;
            }

            if (!Directory.Exists(bkJob.TargetPath))
            {
                LogManager.DefaultLogger.DebugFormat("TargetPath is not existed, Path:{0}", bkJob.TargetPath);
                return;
            }

            // Only the immediate children of TargetPath are examined; deeper entries are removed
            // only as part of a matched subfolder.
            var nbDirInfo = new DirectoryInfo(bkJob.TargetPath);
            var dirs = nbDirInfo.GetDirectories();
            if (dirs != null)
            {
                foreach (var dir in dirs)
                {
                    try
                    {
                        if (dir.Name.IndexOf(bkJob.JobID, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogManager.DefaultLogger.DebugFormat(
                                "Find one data Directory, delete it, Path:{0}",
                                dir.FullName);

                            Directory.Delete(dir.FullName, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("delete data Directory Failed", ex);
                    }
                }
            }

            var files = nbDirInfo.GetFiles();
            if (files != null)
            {
                foreach (var file in files)
                {
                    try
                    {
                        if (file.Name.IndexOf(bkJob.JobID, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogManager.DefaultLogger.DebugFormat(
                                "Find one data file, delete it, Path:{0}",
                                file.FullName);

                            File.Delete(file.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.DefaultLogger.Error("delete data file Failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// A path ending in .nbi is used directly. A .nba archive first has its nbi extracted into
        /// the temp folder, and any other extension fails. The file is parsed with
        /// LoadRestorePoint, so relocation applies, and it must yield a BackupJob. Exceptions from
        /// extraction or parsing reach the caller, unlike in LoadRestorePointWithJob.
        /// </summary>
        public ErrorCode LoadRestorePointFromLocalFile(
            string filePath,
            bool isLoadAll,
            out BackupJob curJob,
            out IList<RestorePoint> restorePointList)
        {
            var bkjob = (BackupJob)null;
            curJob = null;
            restorePointList = null;
            // The extension includes the dot and is compared ignoring case, so ".NBI" is accepted.
            var ext = Path.GetExtension(filePath);

            var targetRestoreFilePath = string.Empty;
            if (string.Compare(ext, ".nbi", true) == 0)
            {
                targetRestoreFilePath = filePath;
            }
            else if (string.Compare(ext, ".nba", true) == 0)
            {
                //先解压文件到临时目录
                var tempDir = FolderDefine.TempFolder;
                targetRestoreFilePath = NBEngineInstance.Instance.ExtractNbiFromNba(
                    filePath,
                    tempDir);
            }

            if (!string.IsNullOrEmpty(targetRestoreFilePath) && File.Exists(targetRestoreFilePath))
            {
                bkjob = LoadRestorePoint(targetRestoreFilePath) as BackupJob;
            }

            // On failure both out values stay null.
            if (bkjob == null)
            {
                return ErrorCode.Failed;
            }

            var isCancel = false;
            // The whole restore-point folder is rescanned on every call. The cancel flag is a
            // local false, so the scan runs to the end.
            var retRestorePointList = LoadAllRestorePoint(ref isCancel);

            // For an online job with an e-mail, checks whether any online group already has the
            // same e-mail, ignoring case. If none does, a temporary group is added for it.
            if (bkjob.JobTarget == JobTarget.Online && bkjob.Option != null &&
                !string.IsNullOrEmpty(bkjob.Option.OnlineUserEmail))
            {
                var isFound = false;
                foreach (var rp in retRestorePointList)
                {
                    if (rp.BackupJob.JobTarget == JobTarget.Online)
                    {
                        if (string.Compare(rp.BackupJob.Option.OnlineUserEmail, bkjob.Option.OnlineUserEmail, true) ==
                            0)
                        {
                            isFound = true;
                            break;
                        }
                    }
                }

                if (!isFound)
                {
                    var tempRestorePoint = CreateTempOnlineRestorePoint(
                        bkjob.Option.OnlineUserEmail,
                        bkjob.ExtendJobTarget.OnlineTarget);
                    retRestorePointList.Add(tempRestorePoint);
                }
            }

            // Finds the first group whose JobID equals the loaded job's; a new group is appended
            // when none matches.
            RestorePoint restorePoint = null;
            foreach (var rp in retRestorePointList)
            {
                if (rp.BackupJob.JobID == bkjob.JobID)
                {
                    restorePoint = rp;
                    break;
                }
            }

            if (restorePoint == null)
            {
                restorePoint = new RestorePoint
                {
                    BackupJob = bkjob
                };
                retRestorePointList.Add(restorePoint);
            }

            // With no entry of this JobID, the job is appended. Otherwise it replaces the first
            // entry whose last backup name matches, ignoring case. For example, entries J/"B1" and
            // J/"B2" with a loaded J/"B2" replace the second entry with the loaded object. Entries
            // with the same JobID but no matching name leave the list unchanged.
            if (!restorePoint.RestorePointList.Any(item => item.JobID == bkjob.JobID))
            {
                restorePoint.RestorePointList.Add(bkjob);
            }
            else
            {
                for (var i = 0; i < restorePoint.RestorePointList.Count; i++)
                {
                    if (restorePoint.RestorePointList[i].LastBackupFile != null && bkjob.LastBackupFile != null &&
                        string.Compare(restorePoint.RestorePointList[i].LastBackupFile.Name, bkjob.LastBackupFile.Name,
                            true) == 0)
                    {
                        restorePoint.RestorePointList[i] = bkjob;
                        break;
                    }
                }
            }

            curJob = bkjob;
            restorePointList = retRestorePointList;
            return ErrorCode.ErrorOK;
        }

        /// <summary>
        /// Runs the same merge as LoadRestorePointFromLocalFile, but with a job the caller already
        /// holds, so no file is read. Any exception, including one from a null job, gives
        /// ExceptionHappened with restorePointList left null.
        /// </summary>
        public ErrorCode LoadRestorePointWithJob(BackupJob job, out IList<RestorePoint> restorePointList)
        {
            restorePointList = null;
            var isCancel = false;
            var ret = ErrorCode.ErrorOK;
            try
            {
                var retRestorePointList = LoadAllRestorePoint(ref isCancel);

                if (job.JobTarget == JobTarget.Online && job.Option != null &&
                    !string.IsNullOrEmpty(job.Option.OnlineUserEmail))
                {
                    var isFound = false;
                    foreach (var rp in retRestorePointList)
                    {
                        if (rp.BackupJob.JobTarget == JobTarget.Online)
                        {
                            if (string.Compare(rp.BackupJob.Option.OnlineUserEmail, job.Option.OnlineUserEmail, true) ==
                                0)
                            {
                                isFound = true;
                                break;
                            }
                        }
                    }

                    if (!isFound)
                    {
                        var tempRestorePoint = CreateTempOnlineRestorePoint(
                            job.Option.OnlineUserEmail,
                            job.ExtendJobTarget.OnlineTarget);
                        retRestorePointList.Add(tempRestorePoint);
                    }
                }

                RestorePoint restorePoint = null;
                foreach (var rp in retRestorePointList)
                {
                    if (rp.BackupJob.JobID == job.JobID)
                    {
                        restorePoint = rp;
                        break;
                    }
                }

                if (restorePoint == null)
                {
                    restorePoint = new RestorePoint
                    {
                        BackupJob = job
                    };
                    retRestorePointList.Add(restorePoint);
                }

                if (!restorePoint.RestorePointList.Any(item => item.JobID == job.JobID))
                {
                    restorePoint.RestorePointList.Add(job);
                }
                else
                {
                    for (var i = 0; i < restorePoint.RestorePointList.Count; i++)
                    {
                        if (restorePoint.RestorePointList[i].LastBackupFile != null && job.LastBackupFile != null &&
                            string.Compare(restorePoint.RestorePointList[i].LastBackupFile.Name,
                                job.LastBackupFile.Name, true) == 0)
                        {
                            restorePoint.RestorePointList[i] = job;
                            break;
                        }
                    }
                }

                restorePointList = retRestorePointList;
            }
            catch (Exception)
            {
                ret = ErrorCode.ExceptionHappened;
            }

            return ret;
        }

        /// <summary>
        /// Searches the logical disks for the first whose VolumeSerialNumber equals the recorded
        /// VolumeSerialNumber or ProviderName, ignoring case. If that disk's root differs from the
        /// root of TargetPath, the nbix and target paths are moved onto it, provided the moved nbix
        /// file exists. It returns true when a disk matched or when no disks were listed, and false
        /// for missing job data or no match.
        /// </summary>
        private static bool CheckAndRemapLastBackupFile(BackupJob backupJob)
        {
            LogHelper.UILogger.Info("CheckAndRemapLastBackupInfo");
            if (backupJob == null ||
                backupJob.TargetPathInfo == null ||
                backupJob.LastBackupFile == null)
            {
                return false;
            }

            var isFound = false;

            // The result is keyed by drive letter; each value is a property dictionary read
            // through the "VolumeSerialNumber" and "Name" keys.
            var retDevInfos = DeviceManage.Helper.LogicalDiskHelper.GetAllLogicalDisk();
            // 如果获取设备信息为空，返回true， 直接使用当前路径
            if (retDevInfos.Count == 0)
            {
                return true;
            }

            if (backupJob.JobTarget == JobTarget.RemovableDisk ||
                backupJob.JobTarget == JobTarget.LocalNetworkStorage ||
                backupJob.JobTarget == JobTarget.HardDisk)
            {
                var curRoot = string.Empty;
                var curVolumeSerialNumber = string.Empty;
                // The old root comes from TargetPath, not from the nbix path, and is used as the
                // text to replace in both paths.
                var originRoot = Directory.GetDirectoryRoot(backupJob.TargetPath);


                foreach (var driveLetter in retDevInfos.Keys)
                {
                    var logicalDiskInfo = retDevInfos[driveLetter];
                    if (logicalDiskInfo.ContainsKey("VolumeSerialNumber"))
                    {
                        curVolumeSerialNumber = logicalDiskInfo["VolumeSerialNumber"];
                    }

                    if (
                        (!string.IsNullOrEmpty(backupJob.TargetPathInfo.VolumeSerialNumber) &&
                         string.Compare(
                             curVolumeSerialNumber,
                             backupJob.TargetPathInfo.VolumeSerialNumber,
                             true) == 0) ||
                        (!string.IsNullOrEmpty(backupJob.TargetPathInfo.ProviderName) &&
                         string.Compare(curVolumeSerialNumber, backupJob.TargetPathInfo.ProviderName, true) == 0)
                    )
                    {
                        isFound = true;
                        if (logicalDiskInfo.ContainsKey("Name"))
                        {
                            curRoot = logicalDiskInfo["Name"];
                        }

                        break;
                    }
                }

                if (isFound)
                {
                    LogHelper.UILogger.InfoFormat(
                        "CheckAndRemapLastBackupInfo, OldRoot={0}, CurrentRoot = {1}",
                        originRoot,
                        curRoot);
                    if (!PathHelper.IsDirEqual(curRoot, originRoot))
                    {
                        // A disk Name such as "E:" becomes "E:\" to match the form of a root such
                        // as "D:\". Then D:\Backup\x.nbix becomes E:\Backup\x.nbix rather than
                        // E:Backup\x.nbix.
                        if (!curRoot.EndsWith("\\"))
                        {
                            curRoot += "\\";
                        }

                        var newNbixFilePath = backupJob.LastBackupFile.NbixFilePath.Replace(
                            originRoot,
                            curRoot);
                        // The paths are updated only if the nbix file exists on the matched disk,
                        // but isFound stays true either way.
                        if (File.Exists(newNbixFilePath))
                        {
                            backupJob.LastBackupFile.NbixFilePath = newNbixFilePath;
                            backupJob.TargetPath = backupJob.TargetPath.Replace(originRoot, curRoot);
                        }
                    }
                }
            }

            LogHelper.UILogger.InfoFormat("CheckAndRemapLastBackupInfo, isFound={0}", isFound);
            return isFound;
        }

        /// <summary>
        /// One loader per manager instance, shared by CreateRestorePoint, LoadRestorePoint and
        /// LoadJob.
        /// </summary>
        private JobLoader _jobLoader = new JobLoader();

    }
}
