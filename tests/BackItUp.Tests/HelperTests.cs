/*
 * Tests for the data-folder layout, settings persistence, the network event, the drive list and
 * the wake-up task, each run against the engine's shared singletons. The folder and settings tests
 * call TestEnvironment.NewDataRoot first, so the FolderDefine paths and AppSettings resolve under
 * a root made for that test. The network and wake-up tests open an EngineSession and dispose it at
 * the end of the using block. The wake-up test needs supportScheduleBackup enabled so that adding
 * and deleting a job reaches the system task schedule.
 */
using System;
using System.IO;
using System.Linq;
using DeviceManage.Helper;
using NorveTor.Event;
using NorveTor.Migration;
using NorveTor.Models;
using NorveTor.TaskScheduler;
using Utilities;
using Utilities.Common;
using Xunit;

namespace BackItUp.Tests
{
    public class HelperTests
    {
        [Fact]
        public void FoldersHangFromTheDataRootApartFromOldData()
        {
            string root = TestEnvironment.NewDataRoot();
            string[] current = { FolderDefine.SaveJobFolder, FolderDefine.DatabaseFolder, FolderDefine.RestorePointFolder, FolderDefine.IndexFolder, FolderDefine.TempFolder };
            // Every current folder must lie under the returned root and already exist, so getting
            // the root is enough to create the layout.
            Assert.All(current, folder => Assert.True(folder.StartsWith(root) && Directory.Exists(folder)));
            var oldFolders = BaseMigration.GetOldAppDataFolders().Concat(BaseMigration.GetPriviousVersionAppDataFolders()).ToList();
            // No current folder may be one of the older or previous-version data folders, or
            // migration would read and write the same place.
            Assert.Empty(current.Intersect(oldFolders));
        }

        [Fact]
        public void SettingsSurviveAReloadButCachedOnesDoNot()
        {
            TestEnvironment.NewDataRoot();
            AppSettings.Instance.Load();
            // SetSetting is expected to persist, while SetCachedSetting only changes memory; the
            // second Load below tells the two apart.
            AppSettings.Instance.SetSetting("DefaultBackupJob", "job-1");
            AppSettings.Instance.SetCachedSetting("IsShutdownAutomatically", true);
            Assert.True(AppSettings.Instance.GetBoolean("IsShutdownAutomatically", false));
            AppSettings.Instance.Load();
            Assert.Equal("job-1", AppSettings.Instance.GetString("DefaultBackupJob", string.Empty));
            // After reloading, the cached value is gone and the default false comes back.
            Assert.False(AppSettings.Instance.GetBoolean("IsShutdownAutomatically", false));
        }

        [Fact]
        public void NetworkEventReportsTheNetworkAlive()
        {
            using (new EngineSession())
            {
                // The condition is passed as a delegate so WaitUntil can check it more than once
                // while the session publishes network state.
                Assert.True(TestEnvironment.WaitUntil(() => ((NetworkEventArgs)NetworkEvent.SharedInstance.LastEventArgs).Alive));
            }
        }

        [Fact]
        public void DriveListHoldsTheRootVolume()
        {
            var disks = LogicalDiskHelper.GetAllLogicalDisk();
            Assert.True(disks.ContainsKey("/"));
            // Each drive maps to a property table, and the root volume is keyed by its mount path
            // with a "Name" entry equal to that path.
            Assert.Equal("/", disks["/"]["Name"]);
        }
    
        [Fact]
        public void WakeUpTaskFollowsTheNextScheduledBackup()
        {
            using (var engine = new EngineSession(supportScheduleBackup: true))
            {
                var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
                job.TargetPath = TestEnvironment.NewFolder("dst");
                job.JobTarget = JobTarget.HardDisk;
                job.JobScheduleOption.ScheduleType = JobScheduleType.Daily;
                // The start is two days ahead at 03:00; for example, on the 10th it is the 12th at
                // 03:00, so the job's next run is in the future and sets the wake-up trigger.
                job.JobScheduleOption.Daily.StartTime = DateTime.Today.AddDays(2).AddHours(3);
                engine.Jobs.AddBackupJob(job);
                Assert.Equal(job.NextRunTime, TaskScheduleManager.Instance.GetWakeupTriggerTimeFromSystemTaskSchedule());
                engine.Jobs.DeleteBackupJob(job);
                // DateTime.MinValue stands for no wake-up trigger once the only scheduled job is
                // gone.
                Assert.Equal(DateTime.MinValue, TaskScheduleManager.Instance.GetWakeupTriggerTimeFromSystemTaskSchedule());
            }
        }
}
}
