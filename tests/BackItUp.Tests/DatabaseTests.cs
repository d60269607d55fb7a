/*
 * Tests the SQLite record store BackupDatabaseEx and the IndexingService that scans a backup job's
 * sources and follows file-system changes. Record tests write, look up, update and reopen a named
 * database in a fresh data root. Index tests add a task whose callback signals on Completed or
 * Error, then check the service's file list after changes on disk. One test reaches the service's
 * private task record and its FileSystemWatcher by reflection, to feed watcher events in an order
 * the file system would not give on demand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NorveTor.Database;
using NorveTor.Event;
using NorveTor.Indexing;
using NorveTor.Models;
using NorveTor.Native;
using Xunit;

namespace BackItUp.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void BackupRecordsAreWrittenUpdatedAndReadBack()
        {
            // A fresh data root makes the "records" database start out empty, so the count of two
            // covers only these inserts.
            TestEnvironment.NewDataRoot();
            var database = new BackupDatabaseEx("records");
            Assert.Equal(SqliteError.SQLITE_OK, database.Open());
            var modified = new DateTime(2021, 4, 5, 6, 7, 8, DateTimeKind.Utc);
            // The apostrophe in the first path checks that file paths are quoted correctly in the
            // SQL.
            database.InsertFiles(new List<BackupDbFile>
            {
                new BackupDbFile { LocalFilePath = "/home/u/Doc's.txt", LocalFileSize = 12, LocalFileState = LocalFileState.Backedup, ModiticationTime = modified, CreationTime = modified, LastBackedupTime = modified },
                new BackupDbFile { LocalFilePath = "/home/u/b.txt", LocalFileSize = 3, LocalFileState = LocalFileState.Backedup, ModiticationTime = modified, CreationTime = modified, LastBackedupTime = modified }
            });
            Assert.Equal(2, database.GetFilesCount());
            database.PrepareBackupDbFiles();
            // The lookup uses a lower-case path for the file stored as Doc's.txt, so the test
            // expects GetFile to match paths without regard to case.
            BackupDbFile record = database.GetFile("/home/u/doc's.txt");
            Assert.Equal(12, record.LocalFileSize);
            // The read-back time is converted to UTC before comparing, since it need not come back
            // with the Utc kind it was written with.
            Assert.Equal(modified, record.ModiticationTime.ToUniversalTime());
            database.CleanBackupDbFiles(false);

            record.LocalFileSize = 40;
            Assert.True(database.UpdateOneFile(record));
            database.Close();
            // A new instance on the same name proves the update was written to the file, not only
            // held in memory.
            var reopened = new BackupDatabaseEx("records");
            Assert.Equal(SqliteError.SQLITE_OK, reopened.Open());
            Assert.Equal(40, reopened.GetFile("/home/u/doc's.txt").LocalFileSize);
            reopened.Close();
        }

        /// <summary>
        /// Callback that keeps the last state and sets Completed on either end state, so a wait
        /// returns on an error as well as on success.
        /// </summary>
        private class StateRecorder : IndexingTaskCallback
        {
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
            /// <summary>
            /// Written from the service's thread and read after Completed is waited on.
            /// </summary>
            public IndexingState LastState;

            public void OnTaskStateChanged(IndexingTask task, IndexingState state)
            {
                LastState = state;
                if (state == IndexingState.Completed || state == IndexingState.Error)
                {
                    Completed.Set();
                }
            }

            public void OnIndexOneFile(IndexingTask task, IndexingFile file)
            {
            }
        }

        /// <summary>Adds an index task for a backup of the source and waits for its first scan.</summary>
        private static IndexingTask IndexSource(string source, StateRecorder recorder)
        {
            // Only a source is set; the job needs no target to be indexed.
            var job = (BackupJob)Job.CreateNewJob(JobType.Backup);
            job.SourceList.Add(new BackupSource { SourcePath = source });
            IndexingTask task = IndexingService.SharedInstance.NewTask(job);
            task.Callback = recorder;
            IndexingService.SharedInstance.AddTask(task);
            // The first scan must end within ten seconds, with the state left in the recorder.
            Assert.True(recorder.Completed.Wait(10000));
            return task;
        }

        [Fact]
        public void IndexingServiceScansATreeAndFollowsChanges()
        {
            string root = TestEnvironment.NewFolder("index");
            string source = Path.Combine(root, "src");
            TestEnvironment.WriteFile(source, "a.txt", "one");
            TestEnvironment.WriteFile(source, "sub/b.txt", "two");
            // A sibling folder whose name starts with the source's name must stay out of the
            // index.
            TestEnvironment.WriteFile(root, "src2/other.txt", "not a source");
            using (new EngineSession())
            {
                IndexingService service = IndexingService.SharedInstance;
                var recorder = new StateRecorder();
                IndexingTask task = IndexSource(source, recorder);
                var changed = new ManualResetEventSlim();
                var dispatcher = new EventDispatcher();
                // Only changes of type FileSystem signal the event; other kinds of change are
                // ignored.
                dispatcher.addEventHandler(task.FileChanged, (s, e) => { if (((FileChangedEventArgs)e).Type == FileChangedEventTypes.FileSystem) changed.Set(); });
                Assert.Equal(IndexingState.Completed, recorder.LastState);
                Assert.Equal(new[] { "a.txt", "b.txt" }, service.GetFiles(task).Select(f => Path.GetFileName(f.FullName)).OrderBy(n => n));

                File.AppendAllText(Path.Combine(source, "a.txt"), " and more");
                Assert.True(changed.Wait(10000));
                // The short pause lets the index apply the change after the event fired; "one"
                // plus " and more" is 3 + 9 = 12 bytes.
                Thread.Sleep(200);
                Assert.Equal(12, service.GetFiles(task).Single(f => f.FullName.EndsWith("a.txt")).Length);

                Directory.Delete(source, true);
                // The event is reset so the wait below sees only the forced scan's end.
                recorder.Completed.Reset();
                service.ForceScanTask(task);
                Assert.True(recorder.Completed.Wait(10000));
                Assert.Equal(IndexingState.Error, recorder.LastState);
                string missing = null;
                // GetLastErrorCode returns the code and fills the missing path through the ref
                // argument.
                Assert.Equal(NorveTor.Error.ErrorCode.BackupSourceMissing, service.GetLastErrorCode(ref missing));
                Assert.Equal(source, missing);
                service.RemoveTask(task);
            }
        }

        [Fact]
        public void IndexKeepsAFileWhoseDeleteArrivesAfterItsCreate()
        {
            string source = TestEnvironment.NewFolder("index");
            string file = TestEnvironment.WriteFile(source, "a.txt", "saved again");
            using (new EngineSession())
            {
                IndexingService service = IndexingService.SharedInstance;
                IndexingTask task = IndexSource(source, new StateRecorder());

                // A replaced file's events, with the Deleted arriving after the Created.
                const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
                // The service's private _tasks dictionary maps the task to its watch record, whose
                // Watchers list holds one watcher for the one source.
                object watch = ((IDictionary)service.GetType().GetField("_tasks", hidden).GetValue(service))[task];
                var watcher = ((List<FileSystemWatcher>)watch.GetType().GetField("Watchers").GetValue(watch)).Single();
                // Calling the watcher's protected handlers directly sends Created and then Deleted
                // for a file that still exists, as a replaced file's events can arrive.
                typeof(FileSystemWatcher).GetMethod("OnCreated", hidden).Invoke(watcher, new object[] { new FileSystemEventArgs(WatcherChangeTypes.Created, source, "a.txt") });
                typeof(FileSystemWatcher).GetMethod("OnDeleted", hidden).Invoke(watcher, new object[] { new FileSystemEventArgs(WatcherChangeTypes.Deleted, source, "a.txt") });

                // The file must stay listed, since it is still on disk.
                Assert.Equal(new[] { file }, service.GetFiles(task).Select(f => f.FullName));
                service.RemoveTask(task);
            }
        }
    }
}
