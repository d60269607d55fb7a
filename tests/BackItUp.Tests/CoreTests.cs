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
    }
}
