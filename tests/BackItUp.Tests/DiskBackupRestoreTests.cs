/*
 * Backs up a small source tree to a local folder through the engine and restores it, covering
 * incremental runs and their restore points, a compressed archive with a password, conflicts when
 * restoring to the original place, copy backups and targets that cannot exist. Restore jobs are
 * built from a restore point's BackupJob the way the restore window builds them, added to the
 * engine and run with EngineSession.Run, and each test compares the returned ErrorCode. Restored
 * trees are checked file by file against the source by bytes and UTC write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveTor;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    public class DiskBackupRestoreTests
    {
        /// <summary>
        /// With isCopyBackup off the job writes run files named after the run; with it on, the test
        /// expects plain copies under a folder named by the job ID.
        /// </summary>
        private static BackupJob NewBackupJob(string source, string target, bool isCopyBackup = false)
        {
            BackupJob job = TestEnvironment.NewBackupJob("disk", JobTarget.HardDisk, source);
            job.ExtendJobTarget.IsCopyBackup = isCopyBackup;
            job.TargetPath = target;
            return job;
        }

        /// <summary>A source tree: two files at the top, and a file and an empty file below.</summary>
        private static string NewSourceTree()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            // A 70000-byte file with a fixed UTC time checks both a larger file and that write
            // times survive; the empty file checks a zero-length copy.
            TestEnvironment.WriteFile(source, "b.bin", new string('b', 70000), new DateTime(2019, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            TestEnvironment.WriteFile(source, Path.Combine("sub", "c.txt"), "gamma");
            TestEnvironment.WriteFile(source, Path.Combine("sub", "empty.txt"), "");
            return source;
        }

        /// <summary>The restore points of a job as the program lists them, oldest first.</summary>
        private static IList<BackupJob> RestorePoints(BackupJob job)
        {
            bool isCancel = false;
            // All restore points are loaded and the single group of this job is picked by its job
            // ID.
            RestorePoint point = DataManager.RestorePointManager.LoadAllRestorePoint(ref isCancel).Single(p => p.BackupJob.JobID == job.JobID);
            // Run files are named after the second their run starts, so ordering by name puts the
            // oldest first; an entry with no backup file sorts as an empty name, ahead of all
            // others.
            return point.RestorePointList.OrderBy(p => p.LastBackupFile == null ? string.Empty : p.LastBackupFile.Name).ToList();
        }

        /// <summary>A restore job built from a restore point the way the restore window builds it.</summary>
        private static RestoreJob NewRestoreJob(BackupJob point, string targetPath, ConflictOption conflict, params string[] selected)
        {
            var job = (RestoreJob)Job.CreateNewJob(JobType.Restore);
            job.JobName = point.JobName;
            job.JobTarget = point.JobTarget;
            job.ExtendJobTarget = point.ExtendJobTarget;
            job.BackupTarget = point.TargetPath;
            job.BackupJobID = point.JobID;
            job.NbiFilePath = point.JobFilePath;
            // A point without a last backup file gives the restore no index file path.
            job.NbixFilePath = point.LastBackupFile == null ? null : point.LastBackupFile.NbixFilePath;
            job.RestoreOption = new RestoreOption
            {
                IsArchive = point.Option.IsArchive,
                CompressLevel = point.Option.CompressLevel,
                IsNeedPassword = point.Option.IsNeedPassword,
                Password = point.Option.Password,
                OnlineUserEmail = point.Option.OnlineUserEmail,
                ConflictOpt = conflict
            };
            // The tests pass an empty string here to restore files to their original places.
            job.TargetPath = targetPath;
            // Each selected path becomes one RestoreFile; the tests select the source or backup
            // folder as a whole.
            job.SelectedFileList = selected.Select(p => new RestoreFile { FilePath = p }).ToList();
            return job;
        }

        private static ErrorCode Restore(EngineSession engine, RestoreJob job)
        {
            // The restore job is added to the engine first and then run to its end.
            engine.Jobs.AddRestoreJob(job);
            return engine.Run(job);
        }

        /// <summary>Asserts every file of the source tree has its copy under the folder, equal in bytes and time.</summary>
        private static void AssertSameTree(string source, string copyRoot)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The source path, stripped of its leading separator, is placed under the copy
                // root; for example /tmp/x/src/a.txt is expected at restored/tmp/x/src/a.txt.
                string copy = Path.Combine(copyRoot, file.TrimStart(Path.DirectorySeparatorChar));
                Assert.True(File.Exists(copy), copy);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
                Assert.Equal(File.GetLastWriteTimeUtc(file), File.GetLastWriteTimeUtc(copy));
            }
        }

        [Fact]
        public void TreeBackedUpToAFolderTwiceIsRestoredFromItsRestorePoints()
        {
            string source = NewSourceTree();
            string target = TestEnvironment.NewFolder("target");
            string restored = TestEnvironment.NewFolder("restored");
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, target);
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                // All four files, the empty one included, count as succeeded on the first run.
                Assert.Equal(4, backup.JobStatus.SucceededCount);
                string firstRun = backup.LastBackupFile.Name;
                Assert.True(File.Exists(Path.Combine(target, firstRun + ".nbi")));

                // The second run backs up only the changed and the new file.
                TestEnvironment.WriteFile(source, "a.txt", "alpha, changed", new DateTime(2021, 6, 1, 8, 0, 0, DateTimeKind.Utc));
                TestEnvironment.WriteFile(source, Path.Combine("sub", "new.txt"), "new");
                // A run's backup folder is named after the second it starts in.
                System.Threading.Thread.Sleep(1100);
                // This run must back up only a.txt, which changed, and sub/new.txt, which is new,
                // hence a TotalCount of 2.
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                Assert.Equal(2, backup.JobStatus.TotalCount);
                Assert.NotEqual(firstRun, backup.LastBackupFile.Name);

                // The latest restore point restores the whole tree, unchanged files from the first run.
                Assert.Equal(2, RestorePoints(backup).Count);
                // The newest point restores the full tree, so files unchanged since the first run
                // must come from that run's data.
                Assert.Equal(ErrorCode.ErrorOK, Restore(engine, NewRestoreJob(RestorePoints(backup).Last(), restored, ConflictOption.ReplaceAlways, source)));
                AssertSameTree(source, restored);

                // A restore point is loaded from the backup target, and the first one is deleted.
                BackupJob loaded;
                IList<RestorePoint> all;
                // Loading the first run's .nbi file from the target must give back that run as the
                // loaded point.
                Assert.Equal(ErrorCode.ErrorOK, DataManager.RestorePointManager.LoadRestorePointFromLocalFile(Path.Combine(target, firstRun + ".nbi"), true, out loaded, out all));
                Assert.Equal(firstRun, loaded.LastBackupFile.Name);
                // Deleting the oldest point leaves the second run as the only one listed.
                Assert.True(DataManager.RestorePointManager.DeleteRestorePoint(RestorePoints(backup).First()));
                Assert.Equal(backup.LastBackupFile.Name, RestorePoints(backup).Single().LastBackupFile.Name);

                // With its job deleted, the backup is still listed from its record.
                engine.Jobs.DeleteBackupJob(backup);
                Assert.Equal(backup.LastBackupFile.Name, RestorePoints(backup).Single().LastBackupFile.Name);
            }
        }

        [Fact]
        public void EncryptedArchiveRestoresOnlyWithItsPassword()
        {
            string source = NewSourceTree();
            string target = TestEnvironment.NewFolder("target");
            string restored = TestEnvironment.NewFolder("restored");
            string refused = TestEnvironment.NewFolder("refused");
            using (var engine = new EngineSession())
            {
                engine.SignInCloud("hdd@example.org", "secret", paid: true);
                BackupJob backup = NewBackupJob(source, target);
                backup.Option.IsArchive = true;
                backup.Option.CompressLevel = CompressLevel.Normal;
                backup.Option.IsNeedPassword = true;
                backup.Option.Password = "pass word";
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));

                // The archive holds the files deflated and encrypted.
                string archive = Path.Combine(target, backup.LastBackupFile.Name + ".nba");
                // The archive is read as ASCII only to measure it: under 20000 characters while
                // b.bin alone holds 70000 bytes shows the data was compressed.
                string archiveText = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(archive));
                Assert.True(archiveText.Length < 20000);

                // Its restore point is loaded from the archive itself.
                BackupJob point;
                IList<RestorePoint> all;
                Assert.Equal(ErrorCode.ErrorOK, DataManager.RestorePointManager.LoadRestorePointFromLocalFile(archive, true, out point, out all));
                Assert.Equal(backup.LastBackupFile.Name, point.LastBackupFile.Name);

                Assert.Equal(ErrorCode.ErrorOK, Restore(engine, NewRestoreJob(point, restored, ConflictOption.ReplaceAlways, source)));
                AssertSameTree(source, restored);

                RestoreJob wrongPassword = NewRestoreJob(point, refused, ConflictOption.ReplaceAlways, source);
                // The password differs from the backup's only by the missing space.
                wrongPassword.RestoreOption.Password = "password";
                Assert.Equal(ErrorCode.InvalidPassword, Restore(engine, wrongPassword));
                // A refused restore must leave the target folder empty.
                Assert.Empty(Directory.GetFileSystemEntries(refused));
            }
        }

        [Fact]
        public void RestoreToTheOriginalPlaceSettlesConflictsAsChosen()
        {
            string source = NewSourceTree();
            string file = Path.Combine(source, "a.txt");
            var changedTime = new DateTime(2022, 2, 2, 2, 2, 2, DateTimeKind.Utc);
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, TestEnvironment.NewFolder("target"));
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                BackupJob point = RestorePoints(backup).Single();
                // Each call first rewrites a.txt with other text and the current changedTime, so
                // every restore meets a conflict; changedTime is captured, so changing it later
                // changes the next calls.
                Func<ConflictOption, ErrorCode> restore = option =>
                {
                    TestEnvironment.WriteFile(source, "a.txt", "changed", changedTime);
                    return Restore(engine, NewRestoreJob(point, string.Empty, option, file));
                };
                // The three AskMe restores below take these answers in order: keep the local file,
                // replace it, cancel.
                var answers = new Queue<FileConflictAction>(new[] { FileConflictAction.FCA_NotReplace, FileConflictAction.FCA_Replace, FileConflictAction.FCA_Cancel });
                var asked = new List<string>();
                ShowDialogEventHandler answer = (sender, e) =>
                {
                    asked.Add(((ConflictActionUtility)e.ActionUtility).Conflict.Name);
                    ((ConflictActionUtility)e.ActionUtility).SelectedAction = answers.Dequeue();
                };
                engine.Jobs.ShowDialog += answer;

                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.DonnotReplace));
                Assert.Equal("changed", File.ReadAllText(file));
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.ReplaceAlways));
                Assert.Equal("alpha", File.ReadAllText(file));
                // The replaced file carries the write time kept in the backup, not the time of the
                // changed local file.
                Assert.Equal(new DateTime(2020, 5, 17, 10, 30, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(file));
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.Rename));
                Assert.Equal("changed", File.ReadAllText(file));
                // With Rename the local file stays and the restored copy is saved beside it as
                // a(2).txt.
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(source, "a(2).txt")));
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.AskMe));
                Assert.Equal("changed", File.ReadAllText(file));
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.AskMe));
                Assert.Equal("alpha", File.ReadAllText(file));
                Assert.Equal(ErrorCode.UserAbort, restore(ConflictOption.AskMe));
                Assert.Equal("changed", File.ReadAllText(file));
                // The dialog was shown once for each AskMe restore, each time naming the same
                // file.
                Assert.Equal(new[] { file, file, file }, asked);
                // The handler is removed once its three answers are used, so a later dialog cannot
                // dequeue from the empty queue.
                engine.Jobs.ShowDialog -= answer;
                // Replace-older keeps the newer local file and replaces an older one.
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.ReplaceOld));
                Assert.Equal("changed", File.ReadAllText(file));
                // From here the local file is older than the backup, so replace-older must now
                // overwrite it.
                changedTime = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                Assert.Equal(ErrorCode.ErrorOK, restore(ConflictOption.ReplaceOld));
                Assert.Equal("alpha", File.ReadAllText(file));
            }
        }

        [Fact]
        public void CopyBackupIsRestoredIntoAFolderAndOntoOlderOriginals()
        {
            string source = NewSourceTree();
            string target = TestEnvironment.NewFolder("target");
            string restored = TestEnvironment.NewFolder("restored");
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, target, isCopyBackup: true);
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                Assert.Equal(4, backup.JobStatus.SucceededCount);
                // A copy backup puts its four files under a folder named by the job ID, and leaves
                // the source files in place.
                string backupRoot = Path.Combine(target, backup.JobID);
                Assert.Equal(4, Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories).Length);
                Assert.True(File.Exists(Path.Combine(source, "a.txt")));

                BackupJob point = RestorePoints(backup).Single();
                // For a copy backup the selection is the folder inside the backup, not the source
                // path.
                Assert.Equal(ErrorCode.ErrorOK, Restore(engine, NewRestoreJob(point, restored, ConflictOption.ReplaceAlways, backupRoot)));
                AssertSameTree(source, restored);

                // Replace-older keeps the newer original and replaces the older one.
                TestEnvironment.WriteFile(source, "a.txt", "newer", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                TestEnvironment.WriteFile(source, Path.Combine("sub", "c.txt"), "older", new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                Assert.Equal(ErrorCode.ErrorOK, Restore(engine, NewRestoreJob(point, string.Empty, ConflictOption.ReplaceOld, backupRoot)));
                Assert.Equal("newer", File.ReadAllText(Path.Combine(source, "a.txt")));
                // sub/c.txt was made older than its backup, so it is replaced with the backed-up
                // "gamma".
                Assert.Equal("gamma", File.ReadAllText(Path.Combine(source, "sub", "c.txt")));

                // Cancel in the conflict dialog ends the restore as aborted.
                ShowDialogEventHandler cancel = (sender, e) => ((ConflictActionUtility)e.ActionUtility).SelectedAction = FileConflictAction.FCA_Cancel;
                engine.Jobs.ShowDialog += cancel;
                Assert.Equal(ErrorCode.UserAbort, Restore(engine, NewRestoreJob(point, string.Empty, ConflictOption.AskMe, backupRoot)));
                engine.Jobs.ShowDialog -= cancel;
            }
        }

        [Fact]
        public void MissingTargetsEndWithTargetNotExist()
        {
            string source = NewSourceTree();
            // A file stands where a folder is needed, so no target path below it can be created.
            string blocker = TestEnvironment.WriteFile(TestEnvironment.NewFolder("file"), "not-a-folder", "x");
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Path.Combine(blocker, "target"));
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.TargetNotExist, engine.Run(backup));

                BackupJob copy = NewBackupJob(source, Path.Combine(blocker, "target"), isCopyBackup: true);
                engine.Jobs.AddBackupJob(copy);
                Assert.Equal(ErrorCode.TargetNotExist, engine.Run(copy));

                // Pointing the finished job at a target that cannot exist makes the restore fail
                // before reading anything.
                backup.TargetPath = Path.Combine(blocker, "gone");
                Assert.Equal(ErrorCode.TargetNotExist, Restore(engine, NewRestoreJob(backup, TestEnvironment.NewFolder("restored"), ConflictOption.ReplaceAlways, source)));
                // The restore fails the same way when the restore folder cannot be created either.
                Assert.Equal(ErrorCode.TargetNotExist, Restore(engine, NewRestoreJob(backup, Path.Combine(blocker, "restored"), ConflictOption.ReplaceAlways, source)));
            }
        }
    }
}
