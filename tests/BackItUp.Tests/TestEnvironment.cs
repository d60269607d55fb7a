using System;
using System.IO;
using System.Threading;
using NorveTor;
using NorveTor.Core;
using NorveTor.Error;
using NorveTor.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackItUp.Tests
{
    /// <summary>Temporary folders of the test run, and the data root the program uses.</summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "biu-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Points the program's data root at a new empty folder and returns it.</summary>
        public static string NewDataRoot()
        {
            string dataRoot = NewFolder("data");
            Environment.SetEnvironmentVariable(Utilities.Common.FolderDefine.DataRootVariable, dataRoot);
            return dataRoot;
        }

        public static string NewFolder(string name)
        {
            string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes a file with the given text and last write time.</summary>
        public static string WriteFile(string folder, string relativePath, string text, DateTime? lastWriteTimeUtc = null)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, lastWriteTimeUtc ?? new DateTime(2020, 5, 17, 10, 30, 0, DateTimeKind.Utc));
            return path;
        }

        /// <summary>A backup job of the given name and target kind over one source folder.</summary>
        public static BackupJob NewBackupJob(string name, JobTarget target, string source)
        {
            var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
            job.JobName = name;
            job.JobTarget = target;
            job.SourceList.Add(new BackupSource { SourcePath = source });
            return job;
        }

        public static SyncJob NewSyncJob(string left, string right, SyncType type, SyncMode mode)
        {
            var job = (SyncJob)Job.CreateNewJob(JobType.Sync);
            job.JobName = "sync " + type + " " + mode;
            job.LeftPath = left;
            job.RightPath = right;
            job.SyncOption.SyncType = type;
            job.SyncOption.SyncMode = mode;
            return job;
        }

        /// <summary>Waits up to 30 seconds for the condition; false when it never held.</summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// The engine started through its own entry (DataManager.GlobalInit) with the licence answers
    /// a test gives, in its own data root; Dispose stops it.
    /// </summary>
    public sealed class EngineSession : IDisposable
    {
        public EngineSession(string dataRoot = null, bool isLicenseExpired = false, bool supportScheduleBackup = false)
        {
            if (dataRoot == null)
            {
                SignOutCloud();
                DataRoot = TestEnvironment.NewDataRoot();
            }
            else
            {
                DataRoot = dataRoot;
                Environment.SetEnvironmentVariable(Utilities.Common.FolderDefine.DataRootVariable, dataRoot);
            }
            DataManager.GlobalInit(isLicenseExpired, true, true, true, supportScheduleBackup, true);
        }

        public string DataRoot { get; private set; }

        public UIJobManager Jobs
        {
            get { return DataManager.UIJobManagerInstance; }
        }

        /// <summary>Starts the job by force and waits for its end; returns the job's result code.</summary>
        public ErrorCode Run(Job job, int timeoutSeconds = 120)
        {
            using (var ended = new ManualResetEventSlim())
            {
                JobStatusChangedEventHandler onEnd = (sender, e) => ended.Set();
                job.JobStatus.JobEndEventHandler += onEnd;
                try
                {
                    Jobs.ForceStart(job);
                    Assert.True(ended.Wait(TimeSpan.FromSeconds(timeoutSeconds)), "the job did not end: " + job);
                }
                finally
                {
                    job.JobStatus.JobEndEventHandler -= onEnd;
                }
            }
            return job.Error.ErrorCode;
        }

        /// <summary>
        /// The program's cloud object outlives a session: a new data root starts signed out.
        /// </summary>
        private static void SignOutCloud()
        {
            if (DataManager.MyCloudInstance != null && DataManager.MyCloudInstance.IsSignedIn)
            {
                DataManager.MyCloudInstance.SignOut();
                TestEnvironment.WaitUntil(() => !DataManager.MyCloudInstance.IsSignedIn && !DataManager.MyCloudInstance.IsBusy);
            }
        }

        /// <summary>
        /// Configures an account of the cloud stand-in, with a paid or unpaid subscription, and
        /// signs the program's cloud in to it.
        /// </summary>
        public void SignInCloud(string email, string password, bool paid)
        {
            BackItUp.OnlineService.StandInCloud.ConfigureAccount(email, password);
            BackItUp.OnlineService.StandInCloud.SetSubscription(email, paid);
            DataManager.MyCloudInstance.SignIn(email, password);
            TestEnvironment.WaitUntil(() => DataManager.MyCloudInstance.IsSignedIn && !DataManager.MyCloudInstance.IsBusy);
            Assert.True(DataManager.MyCloudInstance.IsSignedIn, "the cloud sign-in did not finish");
        }

        public void Dispose()
        {
            DataManager.GlobalUninit();
        }
    }
}
