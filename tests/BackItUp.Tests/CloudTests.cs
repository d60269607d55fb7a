/*
 * Runs backup and restore jobs against the online target through an EngineSession after signing an
 * account in, then checks the files on disk and the error codes the engine returns.
 * NewCloudBackupJob and NewCloudRestoreJob build matching jobs: the restore selects the cloud path
 * that CloudPathMapper derives from the backed-up local folder, so it finds what the backup wrote.
 * The tests cover a restore after the session restarts on the same data root, conflict prompts,
 * account and subscription checks before a job starts, a full account, and deleting an account's
 * jobs together with their restore points.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BackItUp.OnlineService;
using NorveTor;
using NorveTor.Cloud;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    /// <summary>Jobs to and from the program's own cloud (the cloud stand-in under the data root).</summary>
    public class CloudTests
    {
        /// <summary>
        /// Account the tests sign in with and put into the jobs' email option; a job whose email
        /// matches no signed-in account stops with NotLogin, as the third test shows.
        /// </summary>
        private const string Email = "cloud.user@example.org";
        private const string Password = "secret";

        /// <summary>
        /// Builds an online backup of the source folder over the RESTful protocol; the email in the
        /// options ties the job to the account that must be signed in when it runs.
        /// </summary>
        private static BackupJob NewCloudBackupJob(string source, string email)
        {
            BackupJob job = TestEnvironment.NewBackupJob("cloud", JobTarget.Online, source);
            job.ExtendJobTarget.ServiceProtocol = ServiceProtocol.RESTful;
            job.ExtendJobTarget.OnlineTarget = OnlineTarget.EllemexCloud;
            job.Option.OnlineUserEmail = email;
            return job;
        }

        /// <summary>A restore of the cloud folder a backup made of the local folder.</summary>
        private static RestoreJob NewCloudRestoreJob(string backedUpFolder, string target, string email)
        {
            var job = (RestoreJob)Job.CreateNewJob(JobType.Restore);
            job.JobTarget = JobTarget.Online;
            job.ExtendJobTarget.OnlineTarget = OnlineTarget.EllemexCloud;
            job.RestoreOption.OnlineUserEmail = email;
            job.TargetPath = target;
            // The selected entry pairs the folder's cloud path, with its trailing slash cut off,
            // with the local path it came from.
            job.SelectedFileList.Add(new RestoreFile
            {
                FilePath = CloudPathMapper.ConvertTo(backedUpFolder, null).TrimEnd('/'),
                RelatedPath = backedUpFolder
            });
            return job;
        }

        [Fact]
        public void TreeBackedUpToTheCloudIsRestoredIntoAnotherFolderAfterARestart()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            TestEnvironment.WriteFile(source, Path.Combine("sub", "b.txt"), "beta");
            TestEnvironment.WriteFile(source, Path.Combine(".settings", "c.txt"), "gamma");
            // Declared outside the first session so the second session can reopen the same data
            // root and find the kept sign-in there.
            string dataRoot;
            BackupJob job = NewCloudBackupJob(source, Email);
            using (var engine = new EngineSession())
            {
                dataRoot = engine.DataRoot;
                engine.SignInCloud(Email, Password, false);
                // Signed in, but user and plan not fetched (as after a failed refresh): the check
                // before a job fetches them.
                IUserService users = DataManager.MyCloudInstance.CloudService.UserService;
                // Calls the user service's non-public Clear method by reflection; if that method
                // is renamed, GetMethod returns null and this line throws instead of testing the
                // refresh.
                users.GetType().GetMethod("Clear", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(users, null);
                Assert.True(DataManager.MyCloudInstance.CheckAndRefreshSubscriptionSyncMode());
                engine.Jobs.AddBackupJob(job);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(job));
                // UsedSpace counts the bytes of the file contents: 5 for alpha, 4 for beta and 5
                // for gamma add up to 14, so the file in the dot folder was uploaded too.
                Assert.Equal(14, job.CloudUser.UsedSpace);
                // A bare email passed to Directory.Exists is resolved against the process's
                // current folder, which is where a relative cache path would have landed.
                Assert.False(Directory.Exists(Email), "the account cache went to the current folder");
            }

            string target = TestEnvironment.NewFolder("restored");
            using (var engine = new EngineSession(dataRoot))
            {
                // The kept sign-in joins the account list again at the start.
                Assert.True(TestEnvironment.WaitUntil(() => CloudManager.Instance.FindCloudByEmail(OnlineTarget.EllemexCloud, Email) != null), "timed out");
                RestoreJob restore = NewCloudRestoreJob(source, target, Email);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
            }
            // The restore recreates the source folder by its last name under the target, so the
            // files are read from the target joined with that name.
            string restored = Path.Combine(target, Path.GetFileName(source));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(restored, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(restored, "sub", "b.txt")));
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(restored, ".settings", "c.txt")));
        }

        [Fact]
        public void AskedConflictsKeepAskingAfterDontReplaceAndStopAfterReplaceAll()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "cloud a");
            TestEnvironment.WriteFile(source, "b.txt", "cloud b");
            string target = TestEnvironment.NewFolder("restored");
            string restored = Path.Combine(target, Path.GetFileName(source));
            // Local files with the same names but different content give one conflict for each of
            // the two files.
            TestEnvironment.WriteFile(restored, "a.txt", "local");
            TestEnvironment.WriteFile(restored, "b.txt", "local");
            using (var engine = new EngineSession())
            {
                engine.SignInCloud(Email, Password, false);
                BackupJob backup = NewCloudBackupJob(source, Email);
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));

                // These locals are captured by the handler below, so setting answer between runs
                // changes the reply to later prompts without subscribing again.
                int asked = 0;
                long newSize = 0, oldSize = 0;
                FileConflictAction answer = FileConflictAction.FCA_NotReplace;
                // Only FileConflict dialogs are counted and answered; the sizes are overwritten on
                // each prompt, so after a run they hold the values of the last conflict.
                ShowDialogEventHandler onDialog = (sender, e) =>
                {
                    if (e.ActionEvent == ActionEvent.FileConflict)
                    {
                        asked++;
                        newSize = e.ActionUtility.Conflict.NewFileSize;
                        oldSize = e.ActionUtility.Conflict.OldFileSize;
                        e.ActionUtility.SelectedAction = answer;
                    }
                };
                engine.Jobs.ShowDialog += onDialog;
                Func<ErrorCode> restoreAskingMe = () =>
                {
                    RestoreJob restore = NewCloudRestoreJob(source, target, Email);
                    restore.RestoreOption.ConflictOpt = ConflictOption.AskMe;
                    engine.Jobs.AddRestoreJob(restore);
                    return engine.Run(restore);
                };

                Assert.Equal(ErrorCode.ErrorOK, restoreAskingMe());
                // Each prompt answered with don't-replace covers only its own file, so two
                // conflicting files raise two prompts.
                Assert.Equal(2, asked);
                // The dialog shows the cloud copy as the new file and the local file as the old one.
                Assert.Equal("cloud b".Length, newSize);
                Assert.Equal("local".Length, oldSize);
                Assert.Equal("local", File.ReadAllText(Path.Combine(restored, "a.txt")));
                Assert.Equal("local", File.ReadAllText(Path.Combine(restored, "b.txt")));

                asked = 0;
                answer = FileConflictAction.FCA_ReplaceAll;
                Assert.Equal(ErrorCode.ErrorOK, restoreAskingMe());
                // Replace-all answers the first prompt for the rest of the run, so one prompt is
                // enough to overwrite both files.
                Assert.Equal(1, asked);
                Assert.Equal("cloud a", File.ReadAllText(Path.Combine(restored, "a.txt")));
                Assert.Equal("cloud b", File.ReadAllText(Path.Combine(restored, "b.txt")));

                // Makes a file differ again so the next run prompts; answering cancel then ends
                // the run with UserAbort.
                TestEnvironment.WriteFile(restored, "a.txt", "local");
                answer = FileConflictAction.FCA_Cancel;
                Assert.Equal(ErrorCode.UserAbort, restoreAskingMe());
            }
        }

        [Fact]
        public void CloudJobsDoNotStartWithoutTheirAccountOrWithProFeaturesOnAnUnpaidOne()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            using (var engine = new EngineSession())
            {
                engine.SignInCloud(Email, Password, false);
                BackupJob weekly = NewCloudBackupJob(source, Email);
                // A weekly schedule needs a paid plan, which this account lacks, so the run is
                // refused with SubscriptionOutOfDate before any upload.
                weekly.JobScheduleOption.ScheduleType = JobScheduleType.Weekly;
                weekly.JobScheduleOption.Weekly.StartTime = new DateTime(2026, 1, 1, 21, 15, 0);
                engine.Jobs.AddBackupJob(weekly);
                Assert.Equal(ErrorCode.SubscriptionOutOfDate, engine.Run(weekly));

                // This account is never signed in, so the backup and the restore tied to it both
                // stop with NotLogin.
                const string other = "other.user@example.org";
                BackupJob backup = NewCloudBackupJob(source, other);
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.NotLogin, engine.Run(backup));
                RestoreJob restore = NewCloudRestoreJob(source, TestEnvironment.NewFolder("restored"), other);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.NotLogin, engine.Run(restore));
            }
        }

        [Fact]
        public void BackupToAFullCloudStopsWithInsufficientSpace()
        {
            string source = TestEnvironment.NewFolder("src");
            // Five files of 10 bytes each, 50 bytes in all, against the quota of 15 set below.
            for (int i = 0; i < 5; i++)
            {
                TestEnvironment.WriteFile(source, "f" + i + ".txt", "0123456789");
            }
            using (var engine = new EngineSession())
            {
                engine.SignInCloud(Email, Password, false);
                // Room for one file only; configuring the account again revokes the sign-in.
                StandInCloud.ConfigureAccount(Email, Password, 15);
                // Signs in again after the revoke; the wait lets the background sign-in finish,
                // since IsBusy has to fall back to false before a job is run.
                DataManager.MyCloudInstance.SignIn(Email, Password);
                Assert.True(TestEnvironment.WaitUntil(() => DataManager.MyCloudInstance.IsSignedIn && !DataManager.MyCloudInstance.IsBusy), "timed out");

                BackupJob job = NewCloudBackupJob(source, Email);
                engine.Jobs.AddBackupJob(job);
                Assert.Equal(ErrorCode.OnlineInsufficientSpace, engine.Run(job));
                // The files that did not fit are recorded in the job's error as failed files.
                Assert.NotEmpty(job.Error.FailedFileList);
            }
        }

        [Fact]
        public void DeletingAnAccountsJobsRemovesTheirRestorePoints()
        {
            using (var engine = new EngineSession())
            {
                // No account is signed in here; the jobs are only added and given restore points,
                // never run.
                BackupJob mine = NewCloudBackupJob(TestEnvironment.NewFolder("src"), Email);
                BackupJob others = NewCloudBackupJob(TestEnvironment.NewFolder("src"), "other.user@example.org");
                foreach (BackupJob job in new[] { mine, others })
                {
                    engine.Jobs.AddBackupJob(job);
                    // A restore point record as earlier versions kept for cloud jobs.
                    job.LastBackupFile.Name = job.JobID + "_1";
                    job.LastBackupFile.NbixName = job.JobID + "_1.nbix";
                    Assert.True(DataManager.RestorePointManager.CreateRestorePoint(job));
                }

                // Deletes only the jobs of this online target and email; the job of the other
                // account must survive.
                engine.Jobs.DeleteAllOnlineJobs(OnlineTarget.EllemexCloud, Email, false);

                // The check covers three places: the job list, the restore points loaded back, and
                // the record files on disk.
                Assert.Equal(new[] { others.JobID }, engine.Jobs.BackupJobList.Select(j => j.JobID));
                bool isCancel = false;
                Assert.Equal(new[] { others.JobID }, DataManager.RestorePointManager.LoadAllRestorePoint(ref isCancel).Select(p => p.BackupJob.JobID));
                string[] records = Directory.GetFiles(Utilities.Common.FolderDefine.RestorePointFolder);
                // Only the other account's record remains on disk, stored as its job id followed
                // by _1.nbi.
                Assert.Equal(new[] { others.JobID + "_1.nbi" }, records.Select(Path.GetFileName));
            }
        }
    }
}
