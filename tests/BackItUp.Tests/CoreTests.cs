using System;
using System.IO;
using System.Linq;
using System.Threading;
using NorveTor;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    public class CoreTests
    {
        private static BackupJob NewCopyBackupJob(string source, string target, string name = "copy")
        {
            var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
            job.JobName = name;
            job.JobTarget = JobTarget.HardDisk;
            job.ExtendJobTarget.IsCopyBackup = true;
            job.TargetPath = target;
            job.SourceList.Add(new BackupSource { SourcePath = source });
            return job;
        }

        [Fact]
        public void JobsAddedAreSavedAndLoadedByTheNextStart()
        {
            string source = TestEnvironment.NewFolder("src");
            string dataRoot;
            BackupJob backup = NewCopyBackupJob(source, TestEnvironment.NewFolder("dst"));
            backup.JobScheduleOption.ScheduleType = JobScheduleType.Weekly;
            backup.JobScheduleOption.Weekly.DayOfWeek = DayOfWeek.Tuesday;
            backup.JobScheduleOption.Weekly.StartTime = new DateTime(2026, 1, 1, 21, 15, 0);
            var sync = (SyncJob)Job.CreateNewJob(JobType.Sync);
            sync.JobName = "sync";
            sync.LeftPath = source;
            sync.RightPath = TestEnvironment.NewFolder("right");
            sync.SyncOption.SyncType = SyncType.LeftToRight;
            sync.SyncOption.SyncMode = SyncMode.OverwriteIfNewer;
            using (var engine = new EngineSession())
            {
                dataRoot = engine.DataRoot;
                engine.Jobs.AddBackupJob(backup);
                engine.Jobs.AddSyncJob(sync);
            }
            using (var engine = new EngineSession(dataRoot))
            {
                BackupJob loaded = engine.Jobs.BackupJobList.Single();
                Assert.Equal(backup.JobID, loaded.JobID);
                Assert.True(loaded.ExtendJobTarget.IsCopyBackup);
                Assert.Equal(source, loaded.SourceList.Single().SourcePath);
                Assert.Equal(DayOfWeek.Tuesday, loaded.JobScheduleOption.Weekly.DayOfWeek);
                Assert.Equal(backup.NextRunTime, loaded.NextRunTime);
                Assert.Same(loaded, engine.Jobs.DefaultBackupJob);
                SyncJob loadedSync = engine.Jobs.SyncJobList.Single();
                Assert.Equal(SyncMode.OverwriteIfNewer, loadedSync.SyncOption.SyncMode);
                Assert.Equal(sync.RightPath, loadedSync.RightPath);
                Assert.NotNull(loadedSync.Error);
            }
        }
    
        private static BackupJob NewDailyJob(string source, string target, DateTime startTime)
        {
            BackupJob job = NewCopyBackupJob(source, target, "daily");
            job.ExtendJobTarget.IsCopyBackup = false;
            job.JobScheduleOption.ScheduleType = JobScheduleType.Daily;
            job.JobScheduleOption.Daily.StartTime = startTime;
            return job;
        }

        [Fact]
        public void SchedulerStartsADueJobOnlyWhileTheLicenceIsValid()
        {
            string source = TestEnvironment.NewFolder("src");
            using (var engine = new EngineSession(isLicenseExpired: true, supportScheduleBackup: true))
            {
                BackupJob job = NewDailyJob(source, TestEnvironment.NewFolder("dst"), DateTime.Now.AddDays(-1));
                int events = 0;
                engine.Jobs.JobRunningStateChanged += (s, j) => Interlocked.Increment(ref events);
                engine.Jobs.AddBackupJob(job);
                Thread.Sleep(5000);
                Assert.Equal(0, events);
                Assert.Equal(DateTime.MinValue, job.LastRunTime);
            }
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                BackupJob job = NewDailyJob(source, TestEnvironment.NewFolder("dst"), DateTime.Now.AddDays(-1));
                var states = new System.Collections.Concurrent.ConcurrentQueue<JobState>();
                var ended = new ManualResetEventSlim();
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    states.Enqueue(j.JobStatus.RunningState);
                    if (j.JobStatus.RunningState == JobState.Pending) ended.Set();
                };
                engine.Jobs.AddBackupJob(job);
                Assert.True(ended.Wait(20000), "the scheduler did not run the due job");
                Assert.Equal(new[] { JobState.Running, JobState.Pending }, states.ToArray());
                Assert.True(job.LastRunTime > DateTime.MinValue);
            }
        }

        [Fact]
        public void ForceStopEndsARunningJobWithUserAbort()
        {
            using (var engine = new EngineSession())
            {
                BackupJob job = NewCopyBackupJob(TestEnvironment.NewFolder("src"), TestEnvironment.NewFolder("dst"));
                engine.Jobs.AddBackupJob(job);
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    if (j.JobStatus.RunningState == JobState.Running) engine.Jobs.ForceStop(j);
                };
                Assert.Equal(ErrorCode.UserAbort, engine.Run(job));
                Assert.Null(engine.Jobs.RunningJob);
            }
        }

        [Fact]
        public void ShowDialogOfARunnerReachesTheHostAndTakesItsAnswer()
        {
            string blocker = Path.Combine(TestEnvironment.NewFolder("nas"), "file");
            File.WriteAllText(blocker, "not a folder");
            using (var engine = new EngineSession())
            {
                engine.SignInCloud("dialog@example.org", "secret", paid: true);
                BackupJob job = NewCopyBackupJob(TestEnvironment.NewFolder("src"), Path.Combine(blocker, "share"), "nas");
                job.ExtendJobTarget.IsCopyBackup = false;
                job.JobTarget = JobTarget.LocalNetworkStorage;
                engine.Jobs.AddBackupJob(job);
                var answer = ShowDialogResult.SDR_Cancel;
                ShowDialogEventArgs asked = null;
                engine.Jobs.ShowDialog += (s, e) => { asked = e; e.ResultCode = answer; };

                Assert.Equal(ErrorCode.NASCannotAccessed, engine.Run(job));
                Assert.Equal(ActionEvent.ConnectToRemote, asked.ActionEvent);
                Assert.Equal(job.TargetPath, asked.ActionUtility.RemoteUNC);
                answer = ShowDialogResult.SDR_Ok;
                Assert.Equal(ErrorCode.DirectoryCreatedFailed, engine.Run(job));
            }
        }
}
}
