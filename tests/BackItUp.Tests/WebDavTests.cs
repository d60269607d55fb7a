/*
 * Drives the backup engine's WebDAV path against a real WebDAV server and two scripted fake
 * servers, checking full and incremental backup, restore under each conflict option, the error
 * codes of failures, and the loading of a saved account. WebDavServer is a class fixture shared by
 * every test in WebDavTests: it reuses a server named by an environment variable or launches one
 * through a bash script found by walking up from the test binary folder. FakeServer listens on a
 * free loopback port and answers each request with one fixed status or not at all, signalling
 * Requested when a request arrives. Each test builds a job through Account and NewBackupJob, runs
 * it inside an EngineSession, and then inspects the job's error code, status counts and the files
 * on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NorveTor.Cloud;
using NorveTor.Cloud.WebDav;
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    /// <summary>
    /// The WebDAV server of the tests: the one named by BACKITUP_TEST_WEBDAV_URL (.ci/run starts it),
    /// else a private one started here with tests/webdav/start.sh and stopped at the end. Both
    /// know the user "test" with the password "secret".
    /// </summary>
    public sealed class WebDavServer : IDisposable
    {
        public const string UrlVariable = "BACKITUP_TEST_WEBDAV_URL";
        public const string UserName = "test";
        public const string Password = "secret";
        /// <summary>
        /// Set only when this fixture started its own server; Dispose uses it to decide whether the
        /// stop script must run, so a server named by the environment variable is left running.
        /// </summary>
        private readonly string ownFolder;

        public WebDavServer()
        {
            Url = Environment.GetEnvironmentVariable(UrlVariable);
            // An unset variable and an empty one both lead to starting a private server.
            if (string.IsNullOrEmpty(Url))
            {
                ownFolder = TestEnvironment.NewFolder("webdav");
                // The trimmed standard output of start.sh becomes the URL, so the script must
                // print only the address.
                Url = Script("start.sh", ownFolder);
            }
        }

        /// <summary>http://127.0.0.1:PORT/dav/</summary>
        public string Url { get; private set; }

        public void Dispose()
        {
            if (ownFolder != null)
            {
                Script("stop.sh", ownFolder);
            }
        }

        private static string Script(string name, string folder)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder to the first ancestor holding webdav/<name>;
            // the trailing separator is trimmed so GetDirectoryName yields the parent instead of
            // the same folder, and dir becomes null past the root.
            while (dir != null && !File.Exists(Path.Combine(dir, "webdav", name)))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            Assert.True(dir != null, "tests/webdav/" + name + " not found; or set " + UrlVariable);
            // Script path and folder are each wrapped in double quotes so paths with spaces reach
            // bash as single arguments.
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(dir, "webdav", name) + "\" \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Both streams are read to their end before WaitForExit, so the exit code is
                // checked only after the script has finished and its error text is at hand for the
                // message.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, name + " failed (is apache2 installed? or set " + UrlVariable + "): " + error);
                return output.Trim();
            }
        }
    }

    /// <summary>
    /// A server on 127.0.0.1 that answers every request with one status, or (status 0) takes the
    /// requests and never answers.
    /// </summary>
    public sealed class FakeServer : IDisposable
    {
        /// <summary>
        /// Shared by the answering thread and Dispose; closing it makes the blocked GetContext
        /// throw, which ends the loop in the catch.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();

        public FakeServer(int status)
        {
            Url = FreeUrl();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread, so a GetContext still blocked at the end does not keep the test
            // process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Set before any answer, so a waiting test learns that a request arrived
                        // even when status is 0 and no reply follows.
                        Requested.Set();
                        // With status 0 the context is never answered, so the client keeps waiting
                        // until it gives up or is stopped.
                        if (status != 0)
                        {
                            // The request body is read to its end before the status is sent, so
                            // the reply comes after the whole upload.
                            context.Request.InputStream.CopyTo(Stream.Null);
                            context.Response.StatusCode = status;
                            context.Response.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    // the listener was closed
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        /// <summary>An address on 127.0.0.1 where nothing listens.</summary>
        public static string FreeUrl()
        {
            // Port 0 makes the system choose a free port; the probe is stopped at once so that
            // port is free again for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/dav/";
        }

        /// <summary>
        /// Never reset, so it tells only that at least one request has arrived.
        /// </summary>
        public ManualResetEventSlim Requested { get; } = new ManualResetEventSlim();

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class WebDavTests : IClassFixture<WebDavServer>
    {
        private readonly WebDavServer server;

        /// <summary>
        /// xUnit hands the one fixture instance to every test of this class, so the server is
        /// started once per class.
        /// </summary>
        public WebDavTests(WebDavServer server)
        {
            this.server = server;
        }

        private OnlineServiceInfo Account(string password = WebDavServer.Password, string url = null)
        {
            // Tests that need a fake server pass its URL; otherwise the shared server is used.
            url = url ?? server.Url;
            // Host comes from the URL, and the same Host, user name and password are later used to
            // look up the saved account.
            return new OnlineServiceInfo
            {
                Host = new Uri(url).Host,
                UserName = WebDavServer.UserName,
                Password = password,
                BaseAddressAbsoluteUri = url,
                RootDirectory = string.Empty
            };
        }

        private BackupJob NewBackupJob(string source, OnlineServiceInfo account)
        {
            BackupJob job = TestEnvironment.NewBackupJob("webdav", JobTarget.Online, source);
            job.ExtendJobTarget.ServiceProtocol = ServiceProtocol.WebDav;
            job.ExtendJobTarget.OnlineTarget = OnlineTarget.WebDav_Custom;
            job.ExtendJobTarget.OnlineServiceInfo = account;
            return job;
        }

        /// <summary>The server-absolute href of the folder a local folder is backed up to, as a listing shows it.</summary>
        private string RemoteFolderHref(string localFolder)
        {
            // Takes the escaped remote path the mapper gives for the local folder (the tuple's
            // second item), drops empty segments left by leading, trailing or doubled slashes, and
            // rejoins them; with a server path "/dav/" and segments "x" and "y" the result is
            // "/dav/x/y/".
            string below = string.Join("/", CloudPathMapper.ConvertToWithEscaped(localFolder, null).Item2
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            return new Uri(server.Url).AbsolutePath + below + "/";
        }

        private RestoreJob NewRestoreJob(BackupJob backup, string source, string target, ConflictOption conflict)
        {
            var restore = (RestoreJob)Job.CreateNewJob(JobType.Restore);
            restore.JobName = "webdav restore";
            restore.JobTarget = JobTarget.Online;
            // Sharing the backup's ExtendJobTarget gives the restore the same server, account and
            // protocol.
            restore.ExtendJobTarget = backup.ExtendJobTarget;
            restore.RestoreOption.ConflictOpt = conflict;
            restore.TargetPath = target;
            restore.SelectedFileList.Add(new RestoreFile { RelatedPath = RemoteFolderHref(source), FilePath = source });
            return restore;
        }

        /// <summary>Where a restore puts a backed-up folder: its remote path below the account's root, under the target.</summary>
        private static string RestoredFolder(string target, string source)
        {
            // Builds target, BackUpRootName, MachineName, then each segment of the source;
            // splitting drops the empty leading part, so a rooted source does not make
            // Path.Combine discard the target.
            return Path.Combine(new[] { target, CloudPathMapper.BackUpRootName, CloudPathMapper.MachineName }
                .Concat(source.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        private static void AssertSameTree(string expected, string actual)
        {
            // File paths are cut to the part below each root and sorted, so enumeration order does
            // not matter; the first Equal checks the same set of names, the loop then compares
            // bytes.
            string[] files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(expected.Length)).OrderBy(f => f).ToArray();
            string[] restored = Directory.GetFiles(actual, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(actual.Length)).OrderBy(f => f).ToArray();
            Assert.Equal(files, restored);
            foreach (string file in files)
            {
                Assert.Equal(File.ReadAllBytes(expected + file), File.ReadAllBytes(actual + file));
            }
        }

        [Fact]
        public void TreeBackedUpIsRestoredIntoAnotherFolderAndTheSecondBackupUploadsOnlyTheChange()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            TestEnvironment.WriteFile(source, Path.Combine("sub dir", "b.txt"), "beta");
            // 100000 bytes gives one upload a larger body, and the ".settings" folder checks that
            // dot-named folders are backed up too.
            TestEnvironment.WriteFile(source, Path.Combine("sub dir", "deep", "c.bin"), new string('c', 100000));
            TestEnvironment.WriteFile(source, Path.Combine(".settings", "d.txt"), "delta");
            string target = TestEnvironment.NewFolder("restore");
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Account());
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                // All four written files were uploaded on the first run.
                Assert.Equal(4, backup.JobStatus.SucceededCount);

                // New text and a later time; the other files keep the fixed default time from
                // WriteFile, so only this one counts as changed.
                TestEnvironment.WriteFile(source, Path.Combine("sub dir", "b.txt"), "beta, changed", new DateTime(2021, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                // A total of 1 shows the unchanged files are not even counted on the second run.
                Assert.Equal(1, backup.JobStatus.TotalCount);
                Assert.Equal(1, backup.JobStatus.SucceededCount);

                // DonnotReplace into an empty target; the restored tree is compared after the
                // session is disposed.
                RestoreJob restore = NewRestoreJob(backup, source, target, ConflictOption.DonnotReplace);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
            }
            AssertSameTree(source, RestoredFolder(target, source));
        }

        [Fact]
        public void ARestoreThatReplacesOldFilesKeepsTheNewerLocalOnes()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "old.txt", "backed up");
            TestEnvironment.WriteFile(source, "newer.txt", "backed up");
            string target = TestEnvironment.NewFolder("restore");
            // Local copies are put where the restore writes: old.txt with the fixed default time,
            // newer.txt dated a day ahead, so it is newer than the backed-up copy.
            string restored = RestoredFolder(target, source);
            TestEnvironment.WriteFile(restored, "old.txt", "local, older");
            TestEnvironment.WriteFile(restored, "newer.txt", "local, newer", DateTime.UtcNow.AddDays(1));
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Account());
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
                RestoreJob restore = NewRestoreJob(backup, source, target, ConflictOption.ReplaceOld);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
                // ReplaceOld overwrote the older local file and kept the newer one.
                Assert.Equal("backed up", File.ReadAllText(Path.Combine(restored, "old.txt")));
                Assert.Equal("local, newer", File.ReadAllText(Path.Combine(restored, "newer.txt")));

                // Asked about the newer local file, the dialog shows the server copy as the new file.
                long newSize = 0, oldSize = 0;
                ShowDialogEventHandler onDialog = (sender, e) =>
                {
                    if (e.ActionEvent == ActionEvent.FileConflict)
                    {
                        if (e.ActionUtility.Conflict.Name == "newer.txt")
                        {
                            newSize = e.ActionUtility.Conflict.NewFileSize;
                            oldSize = e.ActionUtility.Conflict.OldFileSize;
                        }
                        // Every conflict is answered with not replace; only the sizes for
                        // newer.txt are recorded.
                        e.ActionUtility.SelectedAction = FileConflictAction.FCA_NotReplace;
                    }
                };
                engine.Jobs.ShowDialog += onDialog;
                restore = NewRestoreJob(backup, source, target, ConflictOption.AskMe);
                engine.Jobs.AddRestoreJob(restore);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(restore));
                // The server copy "backed up" is 9 bytes and shows as the new file; the local
                // "local, newer" is 12 bytes and shows as the old one.
                Assert.Equal("backed up".Length, newSize);
                Assert.Equal("local, newer".Length, oldSize);
            }
        }

        [Fact]
        public void AWrongPasswordEndsTheBackupWithTheAuthenticationError()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Account("wrong"));
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.OnlineNotAuthorized, engine.Run(backup));
                // The single failed file carries the same error code as the whole job.
                Assert.Equal(ErrorCode.OnlineNotAuthorized, backup.Error.FailedFileList.Single().ErrorCode);
            }
        }

        [Fact]
        public void ABackupStoppedWhileWaitingForTheServerEndsAsAbortedWithoutFailedFiles()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            // Status 0: the server takes requests but never answers, so the backup is still
            // waiting when it is stopped.
            using (var silent = new FakeServer(0))
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Account(url: silent.Url));
                engine.Jobs.AddBackupJob(backup);
                using (var ended = new ManualResetEventSlim())
                {
                    // Subscribed before ForceStart so the end event cannot be missed.
                    backup.JobStatus.JobEndEventHandler += (sender, e) => ended.Set();
                    engine.Jobs.ForceStart(backup);
                    // The stop is sent only after a request reached the server, so it hits the
                    // wait for an answer rather than an earlier step.
                    Assert.True(silent.Requested.Wait(TimeSpan.FromSeconds(30)), "the backup sent no request");
                    engine.Jobs.ForceStop(backup);
                    Assert.True(ended.Wait(TimeSpan.FromSeconds(10)), "the stopped backup did not end");
                }
                // A stop while waiting ends as UserAbort without counting the file as failed.
                Assert.Equal(ErrorCode.UserAbort, backup.Error.ErrorCode);
                Assert.Empty(backup.Error.FailedFileList);
            }
        }

        [Fact]
        public void AFullServerStopsTheBackupWithTheInsufficientSpaceError()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            // Every request is answered with status 507, which the job reports as
            // OnlineInsufficientSpace.
            using (var full = new FakeServer(507))
            using (var engine = new EngineSession())
            {
                BackupJob backup = NewBackupJob(source, Account(url: full.Url));
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.OnlineInsufficientSpace, engine.Run(backup));
            }
        }

        [Fact]
        public async Task TheAccountAJobSavedIsLoadedByTheNextStartAndRefreshesItsFreeSpace()
        {
            string source = TestEnvironment.NewFolder("src");
            TestEnvironment.WriteFile(source, "a.txt", "alpha");
            OnlineServiceInfo account = Account();
            string dataRoot;
            using (var engine = new EngineSession())
            {
                // The first session saves the account through the backup; its data root is kept so
                // the second session starts over the same data.
                dataRoot = engine.DataRoot;
                BackupJob backup = NewBackupJob(source, account);
                engine.Jobs.AddBackupJob(backup);
                Assert.Equal(ErrorCode.ErrorOK, engine.Run(backup));
            }
            // Passing the data root reuses the saved data and skips the sign-out of a new root.
            using (new EngineSession(dataRoot))
            {
                IWebDavCloud cloud = WebDavCloudManager.Instance.GetWebDavCloud(account.Host, account.UserName, account.Password);
                Assert.NotNull(cloud);
                // The saved account file must not hold the password as plain text.
                Assert.DoesNotContain(account.Password, File.ReadAllText(Path.Combine(cloud.CachedAccountAndServiceInfo.LocalFolder, account.UserName + ".dat")));
                // The test server reports no quota: no limit.
                Assert.True(await cloud.RefreshCloudInfoAsync());
                // A server without quota is reported as total space 0.
                Assert.Equal(0, ((ICloud)cloud).GetTotalSpace(false));

                // A client pointed at a free port with nothing listening; its refresh returns
                // false.
                var unreachable = new WebDavCloud(new WebDav.WebDavClientParams { BaseAddress = new Uri(FakeServer.FreeUrl()), Credentials = new NetworkCredential(account.UserName, account.Password) }, OnlineTarget.WebDav_Custom);
                Assert.False(await unreachable.RefreshCloudInfoAsync());
            }
        }
    }
}
