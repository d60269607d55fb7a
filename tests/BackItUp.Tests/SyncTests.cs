/*
 * Tests for the sync engine's directions and overwrite modes, its stop conditions and its
 * scheduled runs. Each test builds left and right folders with TestEnvironment, sets file times
 * where a decision depends on age, adds a SyncJob to an EngineSession and runs it, then reads
 * files back. Read returns null for a missing file, so copying or not copying can be asserted from
 * content alone. The last test runs nothing directly; it waits for the daily and continuous
 * schedules to start jobs themselves.
 */
using System;
using System.IO;
using NorveTor;
using NorveTor.Error;
using NorveTor.Models;
using Xunit;

namespace BackItUp.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Fixed UTC times a year apart, so which side is newer never depends on when files are
        /// written.
        /// </summary>
        private static readonly DateTime Older = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Newer = new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the file's text, or null when the file does not exist.
        /// </summary>
        private static string Read(string folder, string relativePath)
        {
            string path = Path.Combine(folder, relativePath);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void OneWaySyncCopiesNewAndChangedFiles()
        {
            string left = TestEnvironment.NewFolder("left");
            string right = TestEnvironment.NewFolder("right");
            TestEnvironment.WriteFile(left, Path.Combine("sub", "new.txt"), "new");
            TestEnvironment.WriteFile(left, "changed.txt", "left", Newer);
            TestEnvironment.WriteFile(right, "changed.txt", "right", Older);
            // same.txt is written on both sides without a set time, and the right side's text must
            // survive.
            TestEnvironment.WriteFile(left, "same.txt", "left same");
            TestEnvironment.WriteFile(right, "same.txt", "right same");
            TestEnvironment.WriteFile(right, "rightonly.txt", "right only");
            using (var engine = new EngineSession())
            {
                SyncJob job = TestEnvironment.NewSyncJob(left, right, SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
                engine.Jobs.AddSyncJob(job);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                Assert.Equal("new", Read(right, Path.Combine("sub", "new.txt")));
                Assert.Equal("left", Read(right, "changed.txt"));
                Assert.Equal("right same", Read(right, "same.txt"));
                // One-way sync never copies a right-only file back to the left.
                Assert.Null(Read(left, "rightonly.txt"));
                // Only new.txt and changed.txt count as copied; same.txt is not.
                Assert.Equal(2, job.JobStatus.SucceededCount);
            }
        }

        [Fact]
        public void SyncIntoARootHoldingTheLeftPathCopiesEachFileOnce()
        {
            string left = TestEnvironment.NewFolder("data");
            // The right folder ends with the left's full path; for example, left /tmp/t/data gives
            // right /tmp/t/mirror/tmp/t/data.
            string right = Path.Combine(TestEnvironment.NewFolder("mirror"), left.TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(right);
            TestEnvironment.WriteFile(left, "a.txt", "a");
            TestEnvironment.WriteFile(left, Path.Combine("sub", "b.txt"), "b");
            using (var engine = new EngineSession())
            {
                SyncJob job = TestEnvironment.NewSyncJob(left, right, SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
                engine.Jobs.AddSyncJob(job);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                Assert.Equal(2, job.JobStatus.SucceededCount);
                // The second run finds nothing newer, so it copies nothing and reports zero
                // successes.
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                Assert.Equal(0, job.JobStatus.SucceededCount);
                Assert.Equal("b", Read(right, Path.Combine("sub", "b.txt")));
                // The right side holds exactly the two files, with no extra copy nested under the
                // repeated path.
                Assert.Equal(2, Directory.GetFiles(right, "*", SearchOption.AllDirectories).Length);
            }
        }

        [Fact]
        public void TwoWaySyncDecidesBySyncMode()
        {
            using (var engine = new EngineSession())
            {
                // Each mode gets its own folders and job within one session.
                foreach (SyncMode mode in new[] { SyncMode.NotOverwrite, SyncMode.AlwaysOverwrite })
                {
                    string left = TestEnvironment.NewFolder("left");
                    string right = TestEnvironment.NewFolder("right");
                    // a.txt is newer on the left and b.txt is newer on the right, so each side has
                    // one pair it could win.
                    TestEnvironment.WriteFile(left, "a.txt", "left a", Newer);
                    TestEnvironment.WriteFile(right, "a.txt", "right a", Older);
                    TestEnvironment.WriteFile(left, "b.txt", "left b", Older);
                    TestEnvironment.WriteFile(right, "b.txt", "right b", Newer);
                    TestEnvironment.WriteFile(left, "leftonly.txt", "left only");
                    TestEnvironment.WriteFile(right, Path.Combine("sub", "rightonly.txt"), "right only");
                    SyncJob job = TestEnvironment.NewSyncJob(left, right, SyncType.SyncBothSide, mode);
                    engine.Jobs.AddSyncJob(job);

                    Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));

                    // Files present on only one side are copied across in both modes.
                    Assert.Equal("left only", Read(right, "leftonly.txt"));
                    Assert.Equal("right only", Read(left, Path.Combine("sub", "rightonly.txt")));
                    // Not overwriting keeps both sides of a pair; otherwise, both ways, the newer side wins.
                    bool newerWins = mode != SyncMode.NotOverwrite;
                    // With NotOverwrite the right keeps "right a"; with AlwaysOverwrite it takes
                    // the newer "left a".
                    Assert.Equal(newerWins ? "left a" : "right a", Read(right, "a.txt"));
                    // The newer side of each pair keeps its own text in both modes.
                    Assert.Equal("left a", Read(left, "a.txt"));
                    Assert.Equal(newerWins ? "right b" : "left b", Read(left, "b.txt"));
                    Assert.Equal("right b", Read(right, "b.txt"));
                }
            }
        }

        [Fact]
        public void RightToLeftSyncAlwaysOverwritingCopiesOnlyFromTheRight()
        {
            string left = TestEnvironment.NewFolder("left");
            string right = TestEnvironment.NewFolder("right");
            TestEnvironment.WriteFile(left, "a.txt", "left a", Newer);
            TestEnvironment.WriteFile(right, "a.txt", "right a", Older);
            TestEnvironment.WriteFile(left, "leftonly.txt", "left only");
            TestEnvironment.WriteFile(right, "rightonly.txt", "right only");
            using (var engine = new EngineSession())
            {
                SyncJob job = TestEnvironment.NewSyncJob(left, right, SyncType.RightToLeft, SyncMode.AlwaysOverwrite);
                engine.Jobs.AddSyncJob(job);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                // With AlwaysOverwrite the older right file replaces the newer left one, so age is
                // ignored in this mode.
                Assert.Equal("right a", Read(left, "a.txt"));
                Assert.Equal("right only", Read(left, "rightonly.txt"));
                // Right-to-left copies nothing onto the right side.
                Assert.Null(Read(right, "leftonly.txt"));
            }
        }

        [Fact]
        public void MasterSlaveSyncRemovesWhatTheMasterLacks()
        {
            string master = TestEnvironment.NewFolder("master");
            string slave = TestEnvironment.NewFolder("slave");
            TestEnvironment.WriteFile(master, "a.txt", "master a", Newer);
            TestEnvironment.WriteFile(master, Path.Combine("sub", "b.txt"), "master b");
            // An empty folder on the master must also appear on the slave.
            Directory.CreateDirectory(Path.Combine(master, "empty"));
            TestEnvironment.WriteFile(slave, "a.txt", "slave a", Older);
            TestEnvironment.WriteFile(slave, "stale.txt", "stale");
            TestEnvironment.WriteFile(slave, Path.Combine("staledir", "deeper", "x.txt"), "stale");
            using (var engine = new EngineSession())
            {
                SyncJob job = TestEnvironment.NewSyncJob(master, slave, SyncType.MasterSlave, SyncMode.OverwriteIfNewer);
                engine.Jobs.AddSyncJob(job);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                // The older slave file is replaced by the newer master file.
                Assert.Equal("master a", Read(slave, "a.txt"));
                Assert.Equal("master b", Read(slave, Path.Combine("sub", "b.txt")));
                Assert.True(Directory.Exists(Path.Combine(slave, "empty")));
                // Files and whole folder trees that the master lacks are deleted from the slave,
                // including nested ones.
                Assert.False(File.Exists(Path.Combine(slave, "stale.txt")));
                Assert.False(Directory.Exists(Path.Combine(slave, "staledir")));
                // The master is only read, never changed.
                Assert.Equal("master a", Read(master, "a.txt"));
            }
        }

        [Fact]
        public void SyncStopsOnAMissingFolderAndOnAContinuousScheduleWithoutSubscription()
        {
            string left = TestEnvironment.NewFolder("left");
            string right = TestEnvironment.NewFolder("right");
            TestEnvironment.WriteFile(left, "a.txt", "a");
            using (var engine = new EngineSession())
            {
                // The right folder does not exist, so the run ends with ESyncPathIsNotFound.
                SyncJob missing = TestEnvironment.NewSyncJob(left, Path.Combine(right, "gone"), SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
                engine.Jobs.AddSyncJob(missing);
                Assert.Equal(ErrorCode.ESyncPathIsNotFound, engine.Run(missing));

                SyncJob continuous = TestEnvironment.NewSyncJob(left, right, SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
                continuous.JobScheduleOption.ScheduleType = JobScheduleType.Continuously;
                engine.Jobs.AddSyncJob(continuous);
                // A continuous schedule without signing in ends with NotLogin before any file is
                // copied.
                Assert.Equal(ErrorCode.NotLogin, engine.Run(continuous));
                Assert.Null(Read(right, "a.txt"));
            }
        }

        [Fact]
        public void ScheduledSyncStartsByItself()
        {
            string master = TestEnvironment.NewFolder("master");
            string slave = TestEnvironment.NewFolder("slave");
            TestEnvironment.WriteFile(master, "same.txt", "same");
            TestEnvironment.WriteFile(slave, "same.txt", "same");
            string stale = TestEnvironment.WriteFile(slave, "stale.txt", "stale");
            string left = TestEnvironment.NewFolder("left");
            string right = TestEnvironment.NewFolder("right");
            TestEnvironment.WriteFile(left, "daily.txt", "daily");
            // Scheduling support is on, so the engine starts due jobs without a Run call.
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                // A paid sign-in lets a continuous job run, where the test above got NotLogin
                // without one.
                engine.SignInCloud("sync@example.org", "secret", paid: true);
                SyncJob continuous = TestEnvironment.NewSyncJob(master, slave, SyncType.MasterSlave, SyncMode.OverwriteIfNewer);
                continuous.JobScheduleOption.ScheduleType = JobScheduleType.Continuously;
                engine.Jobs.AddSyncJob(continuous);
                SyncJob daily = TestEnvironment.NewSyncJob(left, right, SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
                daily.JobScheduleOption.ScheduleType = JobScheduleType.Daily;
                // The start is a minute in the past, so the daily job is already due when added.
                daily.JobScheduleOption.Daily.StartTime = DateTime.Now.AddMinutes(-1);
                engine.Jobs.AddSyncJob(daily);

                // A daily job whose time has come runs once and moves on to the next day.
                Assert.True(TestEnvironment.WaitUntil(() => Read(right, "daily.txt") == "daily"), "the daily job did not run");
                // After running, the daily job's next run moves past the current time.
                Assert.True(TestEnvironment.WaitUntil(() => daily.NextRunTime > DateTime.Now), "the daily job did not move on");
                // A continuous job runs when the first scan finds the sides differ (a slave file
                // the master lacks), and again when a watched file changes.
                Assert.True(TestEnvironment.WaitUntil(() => !File.Exists(stale)), "the stale slave file was not deleted");
                // A file written after the first sync must be picked up by watching the master.
                File.WriteAllText(Path.Combine(master, "new.txt"), "new");
                Assert.True(TestEnvironment.WaitUntil(() => Read(slave, "new.txt") == "new"), "the watched change was not synced");
                // Both jobs end with ErrorOK.
                Assert.Equal(ErrorCode.ErrorOK, continuous.Error.ErrorCode);
                Assert.Equal(ErrorCode.ErrorOK, daily.Error.ErrorCode);
            }
        }
    }
}
