/*
 * Tests for backup to an optical-disc target, restore from its catalogue, old-format restores and
 * data migration from a previous version. The optical test stands in a folder for the disc and
 * answers the engine's ShowDialog prompt by creating that folder. It then loads the .nbi catalogue
 * written there, restores a whole folder and a single file, and checks content, layout and
 * timestamps. The migration test first shows that a session with no old data needs no migration,
 * then writes a previous-version job under a new data root and checks that one Migrate call brings
 * it in and clears the need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveTor.Core;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Migration;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    public class OpticalMigrationTests
    {
        /// <summary>
        /// Builds a restore job with exactly one selected path, which may be a folder or a single
        /// file, restoring from the given catalogue into restoreTo.
        /// </summary>
        private static RestoreJob NewRestoreJob(JobTarget target, string nbiFile, string selected, string restoreTo)
        {
            var job = (RestoreJob)Job.CreateNewJob(JobType.Restore);
            job.JobName = "restore";
            job.JobTarget = target;
            job.NbiFilePath = nbiFile;
            job.TargetPath = restoreTo;
            job.SelectedFileList.Add(new RestoreFile { FilePath = selected });
            return job;
        }

        [Fact]
        public void OpticalBackupBurnsTheTreeAfterAskingForADiscAndItsRestoreBringsBackTheSelection()
        {
            string source = TestEnvironment.NewFolder("odd-src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            TestEnvironment.WriteFile(source, Path.Combine("sub", "b.txt"), "beta");
            using (var engine = new EngineSession())
            {
                string disc = Path.Combine(engine.DataRoot, "OpticalDisc");
                var asked = new List<ActionEvent>();
                // Records each prompt and answers it as if a disc were inserted: it creates the
                // disc folder and replies Ok, which lets the backup go on.
                ShowDialogEventHandler insertDisc = (sender, e) =>
                {
                    asked.Add(e.ActionEvent);
                    Directory.CreateDirectory(disc);
                    e.ResultCode = ShowDialogResult.SDR_Ok;
                };
                engine.Jobs.ShowDialog += insertDisc;
                BackupJob backup = TestEnvironment.NewBackupJob("disc", JobTarget.OpticalDisk, source);
                backup.TargetPath = disc;
                engine.Jobs.AddBackupJob(backup);

                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                engine.Jobs.ShowDialog -= insertDisc;
                // After unsubscribing, asked holds only the prompts raised by the backup: exactly
                // one wait-for-disc request.
                Assert.Equal(new[] { ActionEvent.Backup_ODD_WaitCDStart }, asked.ToArray());
                // The source tree is laid out on the disc under its full path without the leading
                // separator; for example, /tmp/t/odd-src becomes disc/tmp/t/odd-src/sub/b.txt.
                Assert.Equal("beta", File.ReadAllText(Path.Combine(disc, source.TrimStart(Path.DirectorySeparatorChar), "sub", "b.txt")));
                // Two files were written, a.txt and sub/b.txt, so two successes and full progress.
                Assert.Equal(2, backup.JobStatus.SucceededCount);
                Assert.Equal(100, backup.JobStatus.Progress);

                // The disc's catalogue is found as a restore point, and restores a selected folder
                // or a single file through the old engine's reading of it.
                BackupJob onDisc;
                IList<RestorePoint> restorePoints;
                // Single fails the test unless the disc holds exactly one catalogue.
                string catalogue = Directory.GetFiles(disc, "*.nbi").Single();
                // The second argument is true, and the two out values give the job stored in the
                // catalogue and its restore points.
                Assert.Equal(ErrorCode.ErrorOK, NorveTor.DataManager.RestorePointManager.LoadRestorePointFromLocalFile(catalogue, true, out onDisc, out restorePoints));
                Assert.Equal(JobTarget.OpticalDisk, onDisc.JobTarget);
                // The loaded job keeps the target and JobID of the job that wrote it, and its one
                // source path.
                Assert.Equal(backup.JobID, onDisc.JobID);
                Assert.Equal(source, onDisc.SourceList.Single().SourcePath);
                string restoreTo = TestEnvironment.NewFolder("odd-restore");
                // Selecting the source folder restores the whole tree, using the catalogue path
                // the loaded job reports.
                RestoreJob restore = NewRestoreJob(onDisc.JobTarget, onDisc.JobFilePath, source, restoreTo);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
                // Restores keep the same full-path layout under restoreTo that the disc uses.
                string restored = Path.Combine(restoreTo, source.TrimStart(Path.DirectorySeparatorChar));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(restored, "a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(restored, "sub", "b.txt")));
                // Last write times come back unchanged, not set to the time of the restore.
                Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, "a.txt")), File.GetLastWriteTimeUtc(Path.Combine(restored, "a.txt")));

                restoreTo = TestEnvironment.NewFolder("odd-restore-one");
                // This time the catalogue path is passed directly and only sub/b.txt is selected.
                restore = NewRestoreJob(JobTarget.OpticalDisk, catalogue, Path.Combine(source, "sub", "b.txt"), restoreTo);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
                // The restore folder must then hold that one file and nothing else.
                Assert.Equal(new[] { Path.Combine(restoreTo, source.TrimStart(Path.DirectorySeparatorChar), "sub", "b.txt") },
                    Directory.GetFiles(restoreTo, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void OldFormatRestoresEndWithAnErrorCode()
        {
            // A catalogue with only an empty BackupCatalog element, used for every case below.
            string oldCatalogue = TestEnvironment.WriteFile(TestEnvironment.NewFolder("old"), "old.nbi", "<?xml version=\"1.0\"?>\n<BackupCatalog>\n</BackupCatalog>");
            using (var engine = new EngineSession())
            {
                // Drive backups fail with UnknownError whatever the version; file backups give
                // InvalidArchiveFile at version 100 and Failed at version 30.
                var cases = new[]
                {
                    new { Drive = true, Version = 100, Expected = ErrorCode.UnknownError },
                    new { Drive = true, Version = 30, Expected = ErrorCode.UnknownError },
                    new { Drive = false, Version = 100, Expected = ErrorCode.InvalidArchiveFile },
                    new { Drive = false, Version = 30, Expected = ErrorCode.Failed },
                };
                foreach (var c in cases)
                {
                    // Each case gets its own job and restore folder, so one case's output cannot
                    // affect the next.
                    RestoreJob restore = NewRestoreJob(JobTarget.HardDisk, oldCatalogue, "/data/a.txt", TestEnvironment.NewFolder("old-restore"));
                    restore.IsOldFormatVersion = true;
                    restore.IsDriveBackup = c.Drive;
                    restore.OldVersionNumber = c.Version;
                    engine.Jobs.AddRestoreJob(restore);
                    // The second argument of 30 is passed to Run for every case.
                    Assert.Equal(c.Expected, engine.Run(restore, 30));
                }
            }
        }

        [Fact]
        public void MigrationBringsPreviousVersionJobsOnceAndIsNotNeededWithoutOldData()
        {
            string source = TestEnvironment.NewFolder("prev-src");
            using (new EngineSession())
            {
                // With no old data, no migration is needed, and opening the session sets the
                // migrated flag.
                Assert.False(MigrationManager.IsNeedMigration());
                Assert.True(Utilities.AppSettings.Instance.GetBoolean("JobMigratedFlagNew", false));
            }

            // A new root gives the next session an empty job list, so any job found later came
            // from migration.
            string dataRoot = TestEnvironment.NewDataRoot();
            BackupJob previous = TestEnvironment.NewBackupJob("previous", JobTarget.HardDisk, source);
            previous.TargetPath = TestEnvironment.NewFolder("prev-dst");
            string jobFolder = Path.Combine(Utilities.Common.FolderDefine.PriviousVersionDataFolder, "Jobs");
            Directory.CreateDirectory(jobFolder);
            // The previous version's job is saved as a .nji file named by its JobID in that
            // version's Jobs folder, and the save must succeed.
            Assert.True(new JobLoader().Save(previous, Path.Combine(jobFolder, previous.JobID + ".nji")));
            // Files of the old engine's format are unreadable here and are passed over.
            TestEnvironment.WriteFile(BaseMigration.GetOldAppDataFolder(), "old.nji", "old job");
            TestEnvironment.WriteFile(BaseMigration.GetOldAppDataFolder(), "old.nbi", "old catalogue");
            // The session is opened on the same root where the previous-version data was written.
            using (var engine = new EngineSession(dataRoot))
            {
                // Previous-version jobs are not loaded when the session opens; only Migrate brings
                // them in.
                Assert.Empty(engine.Jobs.BackupJobList);
                Assert.True(MigrationManager.IsNeedMigration());
                var migration = new MigrationManager();
                var started = new List<JobMigrationContent>();
                // Only start events are recorded, giving the order in which the kinds of content
                // are migrated.
                migration.MigrationEventHandler += (sender, e) => { if (e.IsStart) started.Add(e.content); };
                // Every kind of content is enabled, so all four appear in the start events.
                migration.Init(true, true, true, true);
                migration.Migrate();
                Assert.Equal(new[] { JobMigrationContent.Cloud, JobMigrationContent.Generation, JobMigrationContent.Job, JobMigrationContent.RestorePoint }, started.ToArray());
                // Exactly one job results, so the two old-format files added nothing.
                BackupJob migrated = engine.Jobs.BackupJobList.Single();
                Assert.Equal(previous.JobID, migrated.JobID);
                Assert.Equal(source, migrated.SourceList.Single().SourcePath);
                // Once migrated, the need is cleared, so migration runs only once.
                Assert.False(MigrationManager.IsNeedMigration());
            }
        }
    }
}
