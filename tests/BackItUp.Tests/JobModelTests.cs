/*
 * Checks the job model without running any job: the next run time derived from each schedule type,
 * numbered names for jobs of the same name, and removal of a job's saved files when it is deleted.
 * The schedule test needs no engine; the naming and deletion tests open an EngineSession so that
 * jobs are saved under its folders.
 */
using System;
using System.IO;
using NorveTor.Core;
using NorveTor.Error;
using NorveTor.Models;
using Utilities.Common;
using Xunit;

namespace BackItUp.Tests
{
    public class JobModelTests
    {
        [Fact]
        public void NextRunTimeFollowsTheSchedule()
        {
            var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
            var schedule = job.JobScheduleOption;
            // A new job with no schedule set reports DateTime.MinValue as its next run.
            Assert.Equal(DateTime.MinValue, job.NextRunTime);

            schedule.ScheduleType = JobScheduleType.Daily;
            schedule.Daily.StartTime = new DateTime(2026, 3, 2, 22, 0, 0);
            // Before any run, the next run is the start time itself.
            Assert.Equal(new DateTime(2026, 3, 2, 22, 0, 0), job.NextRunTime);
            job.LastRunTime = new DateTime(2026, 3, 5, 22, 0, 5);
            // A last run five seconds after 22:00 moves the next run to 22:00 on the following
            // day.
            Assert.Equal(new DateTime(2026, 3, 6, 22, 0, 0), job.NextRunTime);

            schedule.ScheduleType = JobScheduleType.Weekly;
            schedule.Weekly.StartTime = new DateTime(2026, 3, 2, 8, 30, 0);
            schedule.Weekly.DayOfWeek = DayOfWeek.Sunday;
            // The weekly start falls on a Monday, so the next Sunday at 8:30 is six days later.
            Assert.Equal(new DateTime(2026, 3, 8, 8, 30, 0), job.NextRunTime);

            schedule.ScheduleType = JobScheduleType.Monthly;
            schedule.Monthly.StartTime = new DateTime(2026, 1, 1, 6, 0, 0);
            schedule.Monthly.MonthlyMode = MonthlyMode.DayOfMonth;
            // The last run set above still counts, so the monthly results fall later in that same
            // month; -1 picks its last day, the 31st.
            schedule.Monthly.NthDayOfMonth = -1;
            Assert.Equal(new DateTime(2026, 3, 31, 6, 0, 0), job.NextRunTime);
            schedule.Monthly.MonthlyMode = MonthlyMode.WeekOfMonth;
            schedule.Monthly.NthWeekOfMonth = WeekOfMonth.Last;
            schedule.Monthly.DayOfWeek = DayOfWeek.Friday;
            // The last Friday of that month is the 27th, and below its second Friday is the 13th,
            // at the start's time of day.
            Assert.Equal(new DateTime(2026, 3, 27, 6, 0, 0), job.NextRunTime);
            schedule.Monthly.NthWeekOfMonth = WeekOfMonth.Second;
            Assert.Equal(new DateTime(2026, 3, 13, 6, 0, 0), job.NextRunTime);
        }

        [Fact]
        public void SecondJobOfTheSameNameGetsANumber()
        {
            using (var engine = new EngineSession())
            {
                var first = (BackupJob)Job.CreateNewJob(JobType.Backup);
                first.TargetPath = TestEnvironment.NewFolder("dst");
                // The name is made unique before the job is added, so the first job keeps the
                // plain default and the next one gets a space and the number 2.
                first.JobName = engine.Jobs.GetUniqueJobName(first);
                engine.Jobs.AddBackupJob(first);
                var second = (BackupJob)Job.CreateNewJob(JobType.Backup);
                Assert.Equal("Backup", first.JobName);
                Assert.Equal("Backup 2", engine.Jobs.GetUniqueJobName(second));
            }
        }

        [Fact]
        public void DeletingAJobRemovesItsFiles()
        {
            using (var engine = new EngineSession())
            {
                var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
                job.TargetPath = TestEnvironment.NewFolder("dst");
                engine.Jobs.AddBackupJob(job);
                var setting = new JobSetting();
                // A saved setting lets the test confirm below that deleting the job also removes
                // it, so Load returns null.
                setting.SetSetting("Non-Clean-Folder", "x");
                JobSetting.Save(job.JobID, setting);
                // Adding the job wrote its .nji file and an .Error.xml file into the job save
                // folder, both named by the job id.
                string jobFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".nji");
                string errorFile = Path.Combine(FolderDefine.SaveJobFolder, job.JobID + ".Error.xml");
                Assert.True(File.Exists(jobFile) && File.Exists(errorFile));
                Assert.Equal("x", JobSetting.Load(job.JobID).GetByKey("Non-Clean-Folder"));

                engine.Jobs.DeleteBackupJob(job);
                Assert.False(File.Exists(jobFile) || File.Exists(errorFile));
                Assert.Null(JobSetting.Load(job.JobID));
                Assert.Empty(engine.Jobs.BackupJobList);
                // A deleted job is never saved again, so adding it back fails.
                Assert.Equal(ErrorCode.Failed, engine.Jobs.AddBackupJob(job));
            }
        }
    }
}
