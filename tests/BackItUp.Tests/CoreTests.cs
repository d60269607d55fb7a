/*
 * Runs the job engine end to end through EngineSession: jobs saved and reloaded across a restart,
 * the scheduler's licence check, force start and force stop, a runner's dialog answered by the
 * host, device-arrival triggers, and a disk backup that yields to another job. The engine works on
 * its own threads, so each test subscribes to JobRunningStateChanged or to a job's JobStatus
 * events and waits on a wait handle with a timeout rather than polling. A job counts as ended when
 * its RunningState goes back to Pending. EngineSession.Run is used where a test needs one run's
 * ErrorCode.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceManage;
using DeviceManage.Helper;
using DeviceManage.IntegratedModel;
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
        /// <summary>
        /// Builds a hard-disk backup job through TestEnvironment with IsCopyBackup on; callers that
        /// want a regular versioned backup turn the flag off again after the call.
        /// </summary>
        private static BackupJob NewCopyBackupJob(string source, string target, string name = "copy")
        {
            BackupJob job = TestEnvironment.NewBackupJob(name, JobTarget.HardDisk, source);
            job.ExtendJobTarget.IsCopyBackup = true;
            job.TargetPath = target;
            return job;
        }

        [Fact]
        public void JobsAddedAreSavedAndLoadedByTheNextStart()
        {
            string source = TestEnvironment.NewFolder("src");
            string dataRoot;
            BackupJob backup = NewCopyBackupJob(source, TestEnvironment.NewFolder("dst"));
            // The weekly schedule is set before AddBackupJob, so the stored job carries it and the
            // reloaded NextRunTime can be compared with the one computed here.
            backup.JobScheduleOption.ScheduleType = JobScheduleType.Weekly;
            backup.JobScheduleOption.Weekly.DayOfWeek = DayOfWeek.Tuesday;
            backup.JobScheduleOption.Weekly.StartTime = new DateTime(2026, 1, 1, 21, 15, 0);
            SyncJob sync = TestEnvironment.NewSyncJob(source, TestEnvironment.NewFolder("right"), SyncType.LeftToRight, SyncMode.OverwriteIfNewer);
            // Disposing this first session is what must leave both jobs in its data root for the
            // second session to load.
            using (var engine = new EngineSession())
            {
                dataRoot = engine.DataRoot;
                engine.Jobs.AddBackupJob(backup);
                engine.Jobs.AddSyncJob(sync);
            }
            // A second session opened on the same data root stands for the next start of the
            // program.
            using (var engine = new EngineSession(dataRoot))
            {
                BackupJob loaded = engine.Jobs.BackupJobList.Single();
                Assert.Equal(backup.JobID, loaded.JobID);
                Assert.True(loaded.ExtendJobTarget.IsCopyBackup);
                Assert.Equal(source, loaded.SourceList.Single().SourcePath);
                Assert.Equal(DayOfWeek.Tuesday, loaded.JobScheduleOption.Weekly.DayOfWeek);
                Assert.Equal(backup.NextRunTime, loaded.NextRunTime);
                // With only one backup job loaded, the test expects that job to be picked as the
                // default backup job.
                Assert.Same(loaded, engine.Jobs.DefaultBackupJob);
                SyncJob loadedSync = engine.Jobs.SyncJobList.Single();
                Assert.Equal(SyncMode.OverwriteIfNewer, loadedSync.SyncOption.SyncMode);
                Assert.Equal(sync.RightPath, loadedSync.RightPath);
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
            // The start time one day back makes the daily job due at once, so only the expired
            // licence can keep the scheduler from starting it.
            using (var engine = new EngineSession(isLicenseExpired: true, supportScheduleBackup: true))
            {
                BackupJob job = NewDailyJob(source, TestEnvironment.NewFolder("dst"), DateTime.Now.AddDays(-1));
                int events = 0;
                engine.Jobs.JobRunningStateChanged += (s, j) => Interlocked.Increment(ref events);
                engine.Jobs.AddBackupJob(job);
                // Five seconds give the scheduler time to act; zero events and an unchanged
                // LastRunTime show it never started the job.
                Thread.Sleep(5000);
                Assert.Equal(0, events);
                Assert.Equal(DateTime.MinValue, job.LastRunTime);
            }
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                BackupJob job = NewDailyJob(source, TestEnvironment.NewFolder("dst"), DateTime.Now.AddDays(-1));
                // The queue keeps the states in the order the engine reports them, so the exact
                // sequence Running then Pending can be checked.
                var states = new System.Collections.Concurrent.ConcurrentQueue<JobState>();
                var ended = new ManualResetEventSlim();
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    states.Enqueue(j.JobStatus.RunningState);
                    if (j.JobStatus.RunningState == JobState.Pending) ended.Set();
                };
                engine.Jobs.AddBackupJob(job);
                // The Pending state sets the event, since it is reported as the run ends.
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
                // The handler is attached before Run, and ForceStop is called from inside the
                // Running callback, so the stop reaches the job while it is already running.
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    if (j.JobStatus.RunningState == JobState.Running) engine.Jobs.ForceStop(j);
                };
                Assert.Equal(ErrorCode.UserAbort, engine.Run(job));
                // After a forced stop the engine must have no running job left.
                Assert.Null(engine.Jobs.RunningJob);
            }
        }

        [Fact]
        public void ShowDialogOfARunnerReachesTheHostAndTakesItsAnswer()
        {
            // A file is made where the NAS folder's parent should be, so the share path below it
            // can never be opened or created as a folder.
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
                // The handler records the request and writes the current value of answer into
                // ResultCode, which is how the host's choice goes back to the runner.
                engine.Jobs.ShowDialog += (s, e) => { asked = e; e.ResultCode = answer; };

                // With Cancel, the runner gives up on connecting and ends NASCannotAccessed.
                Assert.Equal(ErrorCode.NASCannotAccessed, engine.Run(job));
                Assert.Equal(ActionEvent.ConnectToRemote, asked.ActionEvent);
                Assert.Equal(job.TargetPath, asked.ActionUtility.RemoteUNC);
                answer = ShowDialogResult.SDR_Ok;
                // With Ok, the runner goes on past the connect step and then fails to create the
                // target folder below the file.
                Assert.Equal(ErrorCode.DirectoryCreatedFailed, engine.Run(job));
            }
        }

        /// <summary>A volume with the serial appears, as the device poll reports it to the runners.</summary>
        private static void RaiseDeviceArrival(string serial)
        {
            // Reads the private LogicalDiskEventHandler delegate of the DeviceController singleton
            // by reflection and calls it directly, so the runners receive an Added volume with the
            // given serial and no real device is needed.
            var handler = (EventHandler<LogicalDiskEventArgs>)typeof(DeviceController)
                .GetField("LogicalDiskEventHandler", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DeviceController.Instance);
            handler(DeviceController.Instance, new LogicalDiskEventArgs
            {
                Type = DeviceEventType.Added,
                LogicalDiskDevice = new LogicalDiskDevice { DeviceID = "/", VolumeSerialNumber = serial }
            });
        }

        [Fact]
        public void ADeviceConnectedJobRunsOncePerArrival()
        {
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                BackupJob job = NewCopyBackupJob(TestEnvironment.NewFolder("src"), TestEnvironment.NewFolder("dst"), "device");
                job.JobScheduleOption.ScheduleType = JobScheduleType.DeviceConnected;
                // A fresh GUID as serial means only this test's raised arrival can match the job's
                // target volume.
                job.TargetPathInfo.VolumeSerialNumber = Guid.NewGuid().ToString();
                // The semaphore counts ends: each Pending of this job releases once, so every Wait
                // below consumes exactly one run.
                var ends = new SemaphoreSlim(0);
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    if (j.JobID == job.JobID && j.JobStatus.RunningState == JobState.Pending) ends.Release();
                };
                engine.Jobs.AddBackupJob(job);

                RaiseDeviceArrival(job.TargetPathInfo.VolumeSerialNumber);
                Assert.True(ends.Wait(30000), "the arrival did not start the job");
                // Waiting five seconds with no release shows one arrival started one run and no
                // more.
                Assert.False(ends.Wait(5000), "the job ran again without a new arrival");
                RaiseDeviceArrival(job.TargetPathInfo.VolumeSerialNumber);
                Assert.True(ends.Wait(30000), "the second arrival did not start the job");
            }
        }

        [Fact]
        public void AJobThatStaysReadyDoesNotKeepAnotherReadyJobFromRunning()
        {
            string source = TestEnvironment.NewFolder("src");
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                // The continuous sync is built directly rather than through TestEnvironment, and
                // is run while signed out.
                var sync = (SyncJob)Job.CreateNewJob(JobType.Sync);
                sync.JobName = "unsigned";
                sync.LeftPath = source;
                sync.RightPath = TestEnvironment.NewFolder("right");
                sync.JobScheduleOption.ScheduleType = JobScheduleType.Continuously;
                engine.Jobs.AddSyncJob(sync);
                // Signed out, the continuous sync ends NotLogin, which it may always resume from.
                Assert.Equal(ErrorCode.NotLogin, engine.Run(sync));

                // The daily job is due at once; it must reach Pending even though the continuous
                // sync stays ready beside it.
                BackupJob daily = NewDailyJob(source, TestEnvironment.NewFolder("dst"), DateTime.Now.AddDays(-1));
                var ended = new ManualResetEventSlim();
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    if (j.JobID == daily.JobID && j.JobStatus.RunningState == JobState.Pending) ended.Set();
                };
                engine.Jobs.AddBackupJob(daily);
                Assert.True(ended.Wait(30000), "the due daily job never ran");
            }
        }

        [Fact]
        public void ForceStopRightAfterForceStartEndsADiskBackup()
        {
            string source = TestEnvironment.NewFolder("src");
            // The loop is inclusive, so 1001 files are written.
            for (int i = 0; i <= 1000; i++)
            {
                TestEnvironment.WriteFile(source, i + ".txt", "x"); // more than one batch of the transfer
            }
            using (var engine = new EngineSession())
            {
                BackupJob job = NewCopyBackupJob(source, TestEnvironment.NewFolder("dst"), "disk");
                job.ExtendJobTarget.IsCopyBackup = false;
                engine.Jobs.AddBackupJob(job);
                // Both events auto-reset, so each pass of the loop below waits for its own
                // transfer start and its own end.
                var transferring = new AutoResetEvent(false);
                var ended = new AutoResetEvent(false);
                job.JobStatus.PropertyChanged += (s, e) =>
                {
                    // TotalCount rising above zero marks that the transfer has been set up.
                    if (e.PropertyName == "TotalCount" && job.JobStatus.TotalCount > 0) transferring.Set();
                };
                job.JobStatus.JobEndEventHandler += (s, e) => ended.Set();

                // Stops 0, 2, ... 38 ms after the transfer is set up; some land before its first file is queued.
                for (int delay = 0; delay < 40; delay += 2)
                {
                    engine.Jobs.ForceStart(job);
                    // WaitAny returns 0 only when the transfer started; if the job ended first or
                    // the wait timed out, no stop is sent for that delay.
                    if (WaitHandle.WaitAny(new WaitHandle[] { transferring, ended }, 30000) == 0)
                    {
                        Thread.Sleep(delay);
                        engine.Jobs.ForceStop(job);
                        Assert.True(ended.WaitOne(30000), "the job stopped " + delay + " ms into its transfer did not end");
                    }
                }
            }
        }

        [Fact]
        public void ADiskBackupPushedAsideEndsTempAbortAndRunsAgainAfterTheOtherJob()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            TestEnvironment.WriteFile(source, "b.txt", "beta");
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                BackupJob disk = NewCopyBackupJob(source, TestEnvironment.NewFolder("dst"), "disk");
                disk.ExtendJobTarget.IsCopyBackup = false;
                BackupJob other = NewCopyBackupJob(source, TestEnvironment.NewFolder("dst"), "other");
                engine.Jobs.AddBackupJob(disk);
                engine.Jobs.AddBackupJob(other);
                // Ends are collected in order as (job name, error code) pairs and taken one at a
                // time with a timeout.
                var ends = new BlockingCollection<Tuple<string, ErrorCode>>();
                engine.Jobs.JobRunningStateChanged += (s, j) =>
                {
                    if (j.JobStatus.RunningState == JobState.Pending) ends.Add(Tuple.Create(j.JobName, j.Error.ErrorCode));
                };
                int pushed = 0;
                disk.JobStatus.PropertyChanged += (s, e) =>
                {
                    // Once, as the disk backup's first file is done, the other job is started by force.
                    if (e.PropertyName == "FinishedCount" && disk.JobStatus.FinishedCount == 1
                        && Interlocked.Exchange(ref pushed, 1) == 0)
                    {
                        engine.Jobs.ForceStart(other);
                    }
                };

                engine.Jobs.ForceStart(disk);
                // The disk backup must end TempAbortForOtherJob when pushed aside, the other job
                // must then end Ok, and the disk backup must run again and end Ok.
                var expectedEnds = new[]
                {
                    Tuple.Create("disk", ErrorCode.TempAbortForOtherJob), Tuple.Create("other", ErrorCode.Ok), Tuple.Create("disk", ErrorCode.Ok)
                };
                foreach (var expected in expectedEnds)
                {
                    Tuple<string, ErrorCode> end;
                    Assert.True(ends.TryTake(out end, 30000), "no end of " + expected.Item1);
                    Assert.Equal(expected, end);
                }
            }
        }
}
}
