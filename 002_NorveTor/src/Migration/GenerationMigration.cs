/*
 * Copies the previous generation's data into the current folders, once for each of two old roots:
 * the older data folder first, then the product folder under the company data folder. For each
 * root, job files are loaded and registered with the UI job manager. Then the Database,
 * JobSetting, RestorePoint and Cloud subfolders are copied file by file. Nothing already present
 * is replaced, so when both roots hold the same job or file, the first root's copy is kept. A
 * cancel flag from the base class is checked before each job and each file.
 */
using System;
using System.IO;
using System.Linq;
using BackItUp.NLogger;
using NorveTor.Core;
using NorveTor.Extension;
using NorveTor.Models;
using Utilities;
using Utilities.Common;

namespace NorveTor.Migration
{
    /// <summary>
    /// Carries the data of the previous generation over: the jobs are registered with the job
    /// manager, the databases, job settings, restore points and cloud caches are copied into the
    /// current folders without overwriting anything.
    /// </summary>
    public class GenerationMigration : BaseMigration
    {
        /// <summary>
        /// Flags fixed at construction. Online support decides whether online backup jobs are
        /// registered at all. WebDAV, optical disc and snapshot support decide the licence limit of
        /// jobs on a freemium install.
        /// </summary>
        private readonly bool _isSupportOnlineJob;
        private readonly bool _isSupportWebDav;
        private readonly bool _isSupportODD;
        private readonly bool _isSupportSnapshot;

        public GenerationMigration(bool isSupportOnlineJob, bool isSupportWebDav, bool isSupportODD, bool isSupportSnapshot)
            : base(JobMigrationContent.Generation)
        {
            _isSupportOnlineJob = isSupportOnlineJob;
            _isSupportWebDav = isSupportWebDav;
            _isSupportODD = isSupportODD;
            _isSupportSnapshot = isSupportSnapshot;
        }

        public override bool Migrate()
        {
            LogManager.DefaultLogger.Debug("==GenerationMigration start");
            var oldRoots = new[] { FolderDefine.PriviousVersionDataFolder, Path.Combine(FolderDefine.CompanyDataFolder, FolderDefine.ProductName) };
            foreach (string oldRoot in oldRoots)
            {
                RegisterJobs(Path.Combine(oldRoot, "Jobs"));
                CopyFolder(Path.Combine(oldRoot, "Database"), FolderDefine.DatabaseFolder);
                CopyFolder(Path.Combine(oldRoot, "JobSetting"), FolderDefine.JobSettingFolder);
                CopyFolder(Path.Combine(oldRoot, "RestorePoint"), FolderDefine.RestorePointFolder);
                CopyFolder(Path.Combine(oldRoot, "Cloud"), Path.Combine(FolderDefine.UserDataFolder, "Cloud"));
            }
            LogManager.DefaultLogger.Debug("==GenerationMigration end");
            // Errors on single jobs or files are only logged, so the result depends on
            // cancellation alone.
            return !_isCancel;
        }

        private void RegisterJobs(string jobFolder)
        {
            if (!Directory.Exists(jobFolder))
            {
                return;
            }
            var jobLoader = new JobLoader();
            // Only .nji files directly in the Jobs folder are read; subfolders are not searched.
            foreach (string file in Directory.GetFiles(jobFolder, "*.nji"))
            {
                if (_isCancel)
                {
                    return;
                }
                try
                {
                    Job job = jobLoader.Load(file);
                    // A file that loads to null, or a job the manager already holds, is passed
                    // over. This keeps a second run or the second root from adding duplicates.
                    if (job == null || DataManager.UIJobManagerInstance.IsJobExisted(job))
                    {
                        continue;
                    }
                    var backupJob = job as BackupJob;
                    if (backupJob != null)
                    {
                        if (backupJob.JobTarget == JobTarget.Online && !_isSupportOnlineJob)
                        {
                            continue;
                        }
                        // The limit is set before the job is handed to the manager, so the manager
                        // receives it already marked.
                        ApplyLicenseLimit(backupJob);
                        DataManager.UIJobManagerInstance.AddBackupJob(backupJob);
                    }
                    else if (job is SyncJob)
                    {
                        DataManager.UIJobManagerInstance.AddSyncJob((SyncJob)job);
                    }
                    LogManager.DefaultLogger.DebugFormat("GenerationMigration, job migrated: {0}", job);
                }
                catch (Exception ex)
                {
                    // One unreadable or rejected job file is logged, and the loop goes on with the
                    // next file.
                    LogManager.DefaultLogger.Error("GenerationMigration, job not migrated: " + file, ex);
                }
            }
        }

        /// <summary>The licence limits UIJobManager.LoadJobs applies.</summary>
        private void ApplyLicenseLimit(BackupJob job)
        {
            // Only freemium installs get a limit; on other installs IsLicenseLimited is left
            // untouched.
            if (!AppSettings.Instance.IsFreemiumVersion)
            {
                return;
            }
            // On a freemium install, a WebDAV online job or an optical-disc job is limited when
            // that feature is not supported.
            if (job.JobTarget == JobTarget.Online && job.GetServiceProtocol() == ServiceProtocol.WebDav)
            {
                job.IsLicenseLimited = !_isSupportWebDav;
            }
            else if (job.JobTarget == JobTarget.OpticalDisk)
            {
                job.IsLicenseLimited = !_isSupportODD;
            }
            if (!job.ExtendJobTarget.IsCopyBackup)
            {
                job.IsLicenseLimited = !_isSupportSnapshot;
            }
        }

        private void CopyFolder(string source, string target)
        {
            if (!Directory.Exists(source))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                if (_isCancel)
                {
                    return;
                }
                // The target path keeps the file's place below the source. Example: with source
                // C:\Old\Database and file C:\Old\Database\sub\a.db, the remainder \sub\a.db loses
                // its leading separator and becomes target\sub\a.db.
                string targetFile = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                try
                {
                    // An existing target file is left alone, so current data wins over old data.
                    // The folder is created only when a file is actually copied into it.
                    if (!File.Exists(targetFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                        File.Copy(file, targetFile);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.DefaultLogger.Error("GenerationMigration, file not copied: " + file, ex);
                }
            }
        }
    }
}
