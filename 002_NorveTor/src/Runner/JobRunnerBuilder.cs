/*
 * Picks the concrete JobRunner for a job. Build switches on job.Type to a backup, restore or sync
 * helper. The backup and restore helpers then choose a runner class from the job's target and, for
 * online targets, from the service protocol. Restore first sorts old-format jobs by version range
 * and only then looks at the target. When no case matches, the result is null, so callers must
 * handle a null runner.
 */
using NorveTor.Models;
using System;

namespace NorveTor.Runner
{
    public class JobRunnerBuilder
    {
        public static JobRunner Build(Job job)
        {
            JobRunner runner = null;
            // A Type other than Backup, Restore or Sync matches no case and leaves runner null.
            switch (job.Type)
            {
                case JobType.Backup:
                    runner = BuildBackup(job);
                    break;
                case JobType.Restore:
                    runner = BuildRestore(job);
                    break;
                case JobType.Sync:
                    runner = BuildSync(job);
                    break;
            }
            return runner;
        }

        private static JobRunner BuildBackup(Job job)
        {
            JobRunner runner = null;
            // A job that is not a BackupJob makes the as-cast yield null, so the method returns
            // null.
            BackupJob backupJob = job as BackupJob;
            if (backupJob != null)
            {
                switch (backupJob.JobTarget)
                {
                    case JobTarget.Online:
                        // Online targets read ExtendJobTarget without a null check, so an online
                        // job must carry one; a protocol other than RESTful or WebDav leaves
                        // runner null.
                        switch (backupJob.ExtendJobTarget.ServiceProtocol)
                        {
                            case ServiceProtocol.RESTful:
                                runner = new OnlineBackupJobRunner(backupJob);
                                break;
                            case ServiceProtocol.WebDav:
                                runner = new WebDavBackupJobRunner(backupJob);
                                break;
                        }
                        break;
                    case JobTarget.OpticalDisk:
                        runner = new ODDBackupJobRunner(backupJob);
                        break;
                    case JobTarget.HardDisk:
                    case JobTarget.LocalNetworkStorage:
                    case JobTarget.RemovableDisk:
                        {
                            // The copy-backup flag selects the copy runner; a missing
                            // ExtendJobTarget falls back to the HDD runner.
                            if (backupJob.ExtendJobTarget != null && backupJob.ExtendJobTarget.IsCopyBackup)
                            {
                                runner = new CopyBackupJobRunner(backupJob);
                            }
                            else
                            {
                                runner = new HDDBackupJobRunner(backupJob);
                            }
                        }
                        break;
                }
            }
            return runner;
        }

        private static JobRunner BuildRestore(Job job)
        {
            JobRunner runner = null;
            // restoreJob is used only by the final target-based branch; the old-format runners are
            // built from the plain job.
            RestoreJob restoreJob = job as RestoreJob;
            {
                // The drive-backup tests come first because their version ranges overlap the
                // general ones. With version 100, a drive backup gets DriveRestoreJobRunner and
                // any other job gets OldHDDRestoreJobRunner. With version 152, a drive backup
                // still matches here, while a non-drive job fails the below-150 test and drops to
                // the target switch.
                if (job.IsOldFormatVersion && job.IsDriveBackup && job.OldVersionNumber > 50 && job.OldVersionNumber <= 155)
                {
                    runner = new DriveRestoreJobRunner(job);
                }
                else if (job.IsOldFormatVersion && job.IsDriveBackup && job.OldVersionNumber > 0 && job.OldVersionNumber <= 50)
                {
                    runner = new OldDriveRestoreJobRunner(job);
                }
                else if (job.IsOldFormatVersion && job.OldVersionNumber > 50 && job.OldVersionNumber < 150)
                {
                    runner = new OldHDDRestoreJobRunner(job);
                }
                else if (job.IsOldFormatVersion && job.OldVersionNumber > 0 && job.OldVersionNumber <= 50)
                {
                    runner = new OldDataRestoreJobRunner(job);
                }
                else if (restoreJob != null)
                {
                    switch (restoreJob.JobTarget)
                    {
                        case JobTarget.Online:
                            switch (restoreJob.ExtendJobTarget.ServiceProtocol)
                            {
                                case ServiceProtocol.RESTful:
                                    runner = new OnlineRestoreJobRunner(job);
                                    break;
                                case ServiceProtocol.WebDav:
                                    runner = new WebDavRestoreJobRunner(job);
                                    break;
                            }
                            break;
                        case JobTarget.OpticalDisk:
                            runner = new ODDRestoreJobRunner(job);
                            break;
                        case JobTarget.HardDisk:
                        case JobTarget.LocalNetworkStorage:
                        case JobTarget.RemovableDisk:
                            {
                                if (restoreJob.ExtendJobTarget != null && restoreJob.ExtendJobTarget.IsCopyBackup)
                                {
                                    runner = new CopyRestoreJobRunner(job);
                                }
                                else
                                {
                                    runner = new HDDRestoreJobRunner(job);
                                }
                            }
                            break;
                    }
                }
            }
            return runner;
        }

        private static JobRunner BuildSync(Job job)
        {
            // Every sync job gets the same runner, whatever its target.
            return new SyncJobRunner(job);
        }
    }
}
