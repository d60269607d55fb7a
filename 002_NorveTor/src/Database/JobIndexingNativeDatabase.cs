/*
 * Keeps a SQLite index of file and folder metadata, keyed by a lowercased path. Open deletes any
 * earlier database file and creates the table, and Close deletes the file. Add fills it, while
 * GetFiles, GetIndexedFiles and GetFolders query it, treating a path that ends in the separator as
 * a prefix over everything below it. Watcher events are buffered in a locked list and applied by
 * FlushCache at 500 events and before each file query. Events collapse to one kind per path, each
 * touched path and its subtree is deleted, and changed paths are rescanned from disk.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Indexing;
using NorveTor.Indexing.Internal;
using NorveTor.Native;
using System;
using System.Collections;
using System.Collections.Generic;
using FileAttributes = System.IO.FileAttributes;

namespace NorveTor.Database
{
    /// <summary>
    /// Relies on the inherited NativeDatabase members for the connection, statement execution,
    /// transactions and the cursor calls QuerySQL, GetFieldValue, NextRow and FreeResultset.
    /// </summary>
    class JobIndexingNativeDatabase : NativeDatabase
    {
        /// <summary>
        /// Path ({0}) receives the escaped, lowercased name used for every lookup, FullName ({1})
        /// keeps the name in its own case, and both times are DateTime ticks.
        /// </summary>
        private const string INSERT_SQL = @"INSERT INTO FileMetadatas(Path, FullName, Length, Attributes, CreationTime, ModificationTime)
            VALUES('{0}', '{1}', {2}, {3}, {4}, {5});";
        /// <summary>
        /// Exact match on the lowercased Path; the unique index allows at most one such row.
        /// </summary>
        private const string SELECT_FILE_SQL =
             @"SELECT [FullName], [Length], [Attributes], [CreationTime], [ModificationTime] FROM [FileMetadatas] WHERE (Path='{0}');";
        /// <summary>
        /// Prefix match: substr takes the first {0} characters of Path and compares them with {1},
        /// and &amp; 16 keeps only rows whose Directory attribute bit (0x10) is set.
        /// </summary>
        private const string SELECT_DIRECTORY_SQL =
            @"SELECT [Path] FROM [FileMetadatas] WHERE (substr([Path], 1, {0}) = '{1}' AND ([Attributes] & 16) == 16);";
        private const string SELECT_FILE_AND_DIRECTORY_FROM_DIRECTORY_SQL =
            @"SELECT [FullName], [Length], [Attributes], [CreationTime], [ModificationTime] FROM [FileMetadatas] WHERE (substr([Path], 1, {0}) = '{1}');";
        /// <summary>
        /// Same prefix match as above, but &amp; 16 != 16 drops folder rows and returns files only.
        /// </summary>
        private const string SELECT_FILE_FROM_DIRECTORY_SQL =
            @"SELECT [FullName], [Length], [Attributes], [CreationTime], [ModificationTime] FROM [FileMetadatas] WHERE (substr([Path], 1, {0}) = '{1}' AND ([Attributes] & 16) != 16);";
        /// <summary>
        /// Deletes only the row whose Path equals the given path, whether file or folder.
        /// </summary>
        private const string DELETE_FILE_AND_DIRECTORY_SQL =
            @"DELETE FROM [FileMetadatas] WHERE ([Path] = '{0}');";
        /// <summary>
        /// Prefix delete: every row whose Path starts with the {0} characters given in {1}.
        /// </summary>
        private const string DELETE_FILE_FROM_DIRECTORY_SQL =
            @"DELETE FROM [FileMetadatas] WHERE (substr([Path], 1, {0}) = '{1}');";
        /// <summary>
        /// Rewrites a row located by Id; Path is not in the SET list, so the lookup key stays as it
        /// was first inserted.
        /// </summary>
        private const string UPDATE_FILE_SQL =
            @"UPDATE [FileMetadatas] SET [FullName]='{0}', [Length] = {1}, [Attributes] ={2}, [CreationTime] ={3}, [ModificationTime]= {4} WHERE (Id={5});";
        private const string SELECT_FILE_ID_SQL =
          @"SELECT [Id] FROM [FileMetadatas] WHERE (Path='{0}');";
        private static string[] CREATE_TABLE_SQL = new string[]
         {
            @"BEGIN TRANSACTION;",
            @"PRAGMA encoding = ""UTF-16"";",
            @"PRAGMA temp_store = MEMORY;",
            @"CREATE TABLE FileMetadatas (
                  Id integer PRIMARY KEY AUTOINCREMENT,
                  Path text NOT NULL,
                  FullName text NOT NULL,
	              Length int64 NOT NULL default 0,
	              Attributes integer NOT NULL default 0,
	              CreationTime int64 NOT NULL default 0,
	              ModificationTime int64 NOT NULL default 0
                );",
             @"CREATE UNIQUE INDEX IX_Files_Path ON FileMetadatas (Path);",
            @"END TRANSACTION;",
         };

        /// <summary>
        /// Builds directoryPath plus databaseName.db, e.g. c:\idx and job1 give c:\idx\job1.db.
        /// </summary>
        private static string GenerateDatabaseFilePath(string directoryPath, string databaseName)
        {
            var file = string.Format("{0}.db", databaseName);
            return Path.Combine(directoryPath, file);
        }

        /// <summary>
        /// Watcher events waiting to be applied; AddFileChangedEvent and MergeCachedFileEvents lock
        /// on this list itself.
        /// </summary>
        private List<System.IO.FileSystemEventArgs> _fileEventsCache = new List<System.IO.FileSystemEventArgs>();

        /// <summary>
        /// Only derives the file path; nothing touches the disk until Open.
        /// </summary>
        public JobIndexingNativeDatabase(string directoryPath, string databaseName)
        {
            IsExit = false;
            var dbFilePath = GenerateDatabaseFilePath(directoryPath, databaseName);
            _dbFilePath = dbFilePath;
        }
        public override SqliteError Open()
        {
            var error = SqliteError.SQLITE_OK;
            string filePath = _dbFilePath;
            // Any earlier database file at this path is deleted so the CREATE TABLE script, which
            // has no IF NOT EXISTS, starts from an empty file.
            if (Alphaleonis.Win32.Filesystem.File.Exists(filePath))
            {
                try
                {
                    Alphaleonis.Win32.Filesystem.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    LogHelper.IndexLogger.Error("File.Delete Failed", ex);
                    // If the old file cannot be deleted, the current tick count is appended and a
                    // new file is used instead, e.g. c:\idx\job1.db followed by the tick digits.
                    filePath += DateTime.Now.Ticks.ToString();
                    LogHelper.IndexLogger.DebugFormat("New Path:{0}", filePath);
                }
            }
            // The possibly changed path is stored so Close deletes the file that was actually
            // opened.
            _dbFilePath = filePath;
            error = OpenDatebase();
            if (error == SqliteError.SQLITE_OK)
            {
                // Statements run in order and the loop stops at the first failure; that error is
                // what Open returns.
                foreach (var sql in CREATE_TABLE_SQL)
                {
                    long cCols = 0;
                    error = ExecuteSQL(sql, ref cCols);
                    if (error != SqliteError.SQLITE_OK)
                    {
                        break;
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Set from outside to stop queries early; GetFiles and GetIndexedFiles check it before
        /// each path and each row.
        /// </summary>
        public bool IsExit { get; set; }
        public override void Close()
        {
            // The connection is closed first so the handle no longer holds the file when it is
            // deleted; a failed delete is only logged.
            base.Close();
            if (Alphaleonis.Win32.Filesystem.File.Exists(_dbFilePath))
            {
                try
                {
                    Alphaleonis.Win32.Filesystem.File.Delete(_dbFilePath);
                }
                catch (Exception ex)
                {
                    LogHelper.IndexLogger.Error("File.Delete Failed", ex);
                }
            }
        }
        /// <summary>
        /// A path ending in the directory separator is queried as a folder, meaning every row under it. Any
        /// other path is looked up as a single file. On cancel or exit the result is cleared, so
        /// callers never receive a partial list.
        /// </summary>
        public List<IndexingFile> GetFiles(IndexingTask task, ref bool isCancelled, bool includeFolders = false)
        {
            LogHelper.IndexLogger.Info("JobIndexingNativeDatabase::GetFiles Enter");
            var files = new List<IndexingFile>();
            // A null task or path list yields an empty list, not null.
            if (task == null || task.Paths == null)
            {
                return files;
            }
            LogHelper.IndexLogger.Info("GetFiles FlushCache Start");
            // Pending watcher events are applied first so the query sees the current state of
            // disk.
            FlushCache();
            LogHelper.IndexLogger.Info("GetFiles FlushCache End");
            foreach (var path in task.Paths)
            {
                LogHelper.DefaultLogger.InfoFormat("GetFiles, QueryPath={0}", path);
                // isCancelled is a ref to the caller's variable, so each check reads its current
                // value.
                if (isCancelled)
                {
                    break;
                }
                if (IsExit)
                {
                    break;
                }
                // Only a trailing separator marks a folder query: c:\data\ searches under the
                // folder, while c:\data looks for the one row with exactly that path.
                var isDirectory = path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString());
                string sql = string.Empty;
                int rowCount = 0;
                int columnCount = 0;
                long llVM = 0;
                // Path is stored lowercased, so the query lowercases too, making matching
                // case-insensitive.
                var escapePath = EscapeSpecialString(path.ToLower());
                if (!isDirectory)
                {
                    sql = string.Format(SELECT_FILE_SQL, escapePath);
                }
                else if (includeFolders)
                {
                    // The prefix length is the path's own length, e.g. c:\data\ gives 8, so
                    // substr(Path,1,8) matches c:\data\a.txt and c:\data\sub\b.txt but not
                    // c:\database.txt.
                    sql = string.Format(SELECT_FILE_AND_DIRECTORY_FROM_DIRECTORY_SQL, path.Length, escapePath);
                }
                else
                {
                    sql = string.Format(SELECT_FILE_FROM_DIRECTORY_SQL, path.Length, escapePath);
                }

                // On success llVM is a cursor on the result; each row's columns are read with
                // GetFieldValue before NextRow advances it, and FreeResultset releases it.
                var b = QuerySQL(sql, ref rowCount, ref columnCount, ref llVM);
                if (b)
                {
                    LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", _cookie, sql, rowCount, columnCount, llVM);
                    // The loop index only bounds the reads to rowCount rows; columns are addressed
                    // through the cursor.
                    for (int i = 1; i <= rowCount; i++)
                    {
                        if (isCancelled || IsExit)
                        {
                            break;
                        }
                        var fullName = string.Empty;
                        var length = 0L;
                        // Archive matches what InsertOneFile stores for any non-folder row.
                        var attr = FileAttributes.Archive;
                        var createTime = DateTime.MinValue;
                        var modificationTime = DateTime.MinValue;
                        // Column numbers follow the SELECT list: FullName, Length, Attributes,
                        // CreationTime, ModificationTime.
                        var str = GetFieldValue(llVM, 0);
                        // A row with no name is skipped, but NextRow still runs so the cursor
                        // stays in step with the loop count.
                        if(string.IsNullOrEmpty(str))
                        {
                            LogHelper.IndexLogger.Info("GetFiles, This is's path is null or empty");
                            NextRow(llVM);
                            continue;
                        }
                        fullName = str;
                        str = GetFieldValue(llVM, 1);
                        if (str != null)
                        {
                            length = Convert.ToInt64(str);
                        }
                        str = GetFieldValue(llVM, 2);
                        if (str != null)
                        {
                            // The stored value is 16 (Directory) or 32 (Archive), as InsertOneFile
                            // writes only one of those two flags.
                            attr = (FileAttributes)Convert.ToInt32(str);
                        }
                        str = GetFieldValue(llVM, 3);
                        if (str != null)
                        {
                            // Ticks are turned back into a DateTime marked Utc, whatever kind the
                            // value had when stored.
                            createTime = new DateTime(Convert.ToInt64(str), DateTimeKind.Utc);
                        }
                        str = GetFieldValue(llVM, 4);
                        if (str != null)
                        {
                            modificationTime = new DateTime(Convert.ToInt64(str), DateTimeKind.Utc);
                        }
                        var f = new JobIndexingFile(fullName, attr, length, createTime, modificationTime);
                        files.Add(f);
                        NextRow(llVM);
                    }
                    // Freed even when the row loop breaks early on cancel or exit.
                    FreeResultset(llVM);
                }
            }
            if (isCancelled || IsExit)
            {
                files.Clear();
            }
            LogHelper.IndexLogger.Info("JobIndexingNativeDatabase::GetFiles Leave");

            return files;
        }
        /// <summary>
        /// Streams the same rows as GetFiles to fileFoundCallback instead of building a list.
        /// Returns false for a null task or path list, or when the callback returns false, which
        /// stops all further paths; otherwise true, including when IsExit ends the run early.
        /// </summary>
        public bool GetIndexedFiles(IndexingTask task, FileFoundCallback fileFoundCallback, bool includeFolders = false)
        {
            if (task == null || task.Paths == null)
            {
                return false;
            }
            bool isFinished = true;
            LogHelper.IndexLogger.Info("GetIndexedFiles FlushCache Start");
            FlushCache();
            LogHelper.IndexLogger.Info("GetIndexedFiles FlushCache End");
            foreach (var path in task.Paths)
            {
                LogHelper.DefaultLogger.InfoFormat("GetFiles, QueryPath={0}", path);
                if (!isFinished)
                {
                    break;
                }
                if (IsExit)
                {
                    break;
                }
                var isDirectory = path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString());
                string sql = string.Empty;
                int rowCount = 0;
                int columnCount = 0;
                long llVM = 0;
                var escapePath = EscapeSpecialString(path.ToLower());
                // Query choice is the same as in GetFiles: one exact row, or a prefix query with
                // or without folders.
                if (!isDirectory)
                {
                    sql = string.Format(SELECT_FILE_SQL, escapePath);
                }
                else if (includeFolders)
                {
                    sql = string.Format(SELECT_FILE_AND_DIRECTORY_FROM_DIRECTORY_SQL, path.Length, escapePath);
                }
                else
                {
                    sql = string.Format(SELECT_FILE_FROM_DIRECTORY_SQL, path.Length, escapePath);
                }

                var b = QuerySQL(sql, ref rowCount, ref columnCount, ref llVM);
                if (b)
                {
                    LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", _cookie, sql, rowCount, columnCount, llVM);
                    for (int i = 1; i <= rowCount; i++)
                    {
                        if (IsExit)
                        {
                            break;
                        }
                        var fullName = string.Empty;
                        var length = 0L;
                        var attr = FileAttributes.Archive;
                        var createTime = DateTime.MinValue;
                        var modificationTime = DateTime.MinValue;
                        var str = GetFieldValue(llVM, 0);
                        if (string.IsNullOrEmpty(str))
                        {
                            LogHelper.IndexLogger.Info("GetFiles, This is's path is null or empty");
                            NextRow(llVM);
                            continue;
                        }
                        fullName = str;
                        str = GetFieldValue(llVM, 1);
                        if (str != null)
                        {
                            length = Convert.ToInt64(str);
                        }
                        str = GetFieldValue(llVM, 2);
                        if (str != null)
                        {
                            attr = (FileAttributes)Convert.ToInt32(str);
                        }
                        str = GetFieldValue(llVM, 3);
                        if (str != null)
                        {
                            createTime = new DateTime(Convert.ToInt64(str), DateTimeKind.Utc);
                        }
                        str = GetFieldValue(llVM, 4);
                        if (str != null)
                        {
                            modificationTime = new DateTime(Convert.ToInt64(str), DateTimeKind.Utc);
                        }
                        var f = new JobIndexingFile(fullName, attr, length, createTime, modificationTime);
                        // The callback receives this database and the row; returning false stops
                        // the row loop, and isFinished then stops the path loop at its next check.
                        if (!fileFoundCallback(this, f))
                        {
                            LogHelper.IndexLogger.Info("fileFoundCallback return false, user cancel it");
                            isFinished = false;
                            break;
                        }
                        NextRow(llVM);
                    }
                    // Freed also after the callback stops the loop.
                    FreeResultset(llVM);
                }
            }


            return isFinished;
        }

        /// <summary>
        /// Returns the Path column of folder rows whose Path begins with path plus a separator, so
        /// results come back lowercased, not in FullName's case.
        /// </summary>
        public IList<string> GetFolders(string path)
        {
            var files = new List<string>() as IList<string>;
            // The trailing separator keeps the prefix match inside the folder. Without it, "c:\a"
            // would also match "c:\ab\".
            if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                path += System.IO.Path.DirectorySeparatorChar;
            }
            var escapePath = EscapeSpecialString(path.ToLower());
            string sql = string.Format(SELECT_DIRECTORY_SQL, path.Length, escapePath);
            int rowCount = 0;
            int columnCount = 0;
            long llVM = 0;
            var b = QuerySQL(sql, ref rowCount, ref columnCount, ref llVM);
            if (b)
            {
                for (int i = 1; i <= rowCount; i++)
                {
                    var str = GetFieldValue(llVM, 0);
                    // Null fields are skipped but NextRow still advances the cursor.
                    if (str != null)
                    {
                        files.Add(str);
                    }
                    NextRow(llVM);
                }
                FreeResultset(llVM);
            }

            return files;
        }
        /// <summary>
        /// Wraps one insert in its own transaction. The result reports the begin or the commit, not
        /// the insert itself.
        /// </summary>
        public SqliteError Add(IndexingFile info)
        {
            SqliteError error = SqliteError.SQLITE_OK;
            error = TransactionBegin();
            if (error == SqliteError.SQLITE_OK)
            {
                InsertOneFile(info);
                error = TransactionCommit();
                if (error != SqliteError.SQLITE_OK)
                {
                    // Rollback only follows a failed commit; a failed begin returns at once
                    // without touching the table.
                    TransactionRollback();
                }
            }

            return error;
        }
        /// <summary>
        /// All inserts share one transaction and one commit, which in SQLite is much faster than a
        /// commit per row.
        /// </summary>
        public SqliteError Add(IEnumerable<IndexingFile> infos)
        {
            SqliteError error = SqliteError.SQLITE_OK;

            error = TransactionBegin();
            if (error == SqliteError.SQLITE_OK)
            {
                foreach (var info in infos)
                {
                    InsertOneFile(info);
                }
                error = TransactionCommit();
                if (error != SqliteError.SQLITE_OK)
                {
                    TransactionRollback();
                }
            }

            return error;
        }

        /// <summary>
        /// Deletes, through RemoveDirectory, every row whose Path begins with path plus a
        /// separator, inside one transaction.
        /// </summary>
        public void RemoveFilesForDrive(string path)
        {
            if (TransactionBegin() == SqliteError.SQLITE_OK)
            {
                RemoveDirectory(path);
                if (TransactionCommit() != SqliteError.SQLITE_OK)
                {
                    TransactionRollback();
                }
            }
        }



        //
        // Cache
        //
        public void AddFileChangedEvent(System.IO.FileSystemEventArgs e)
        {
            // The lock keeps additions from racing with MergeCachedFileEvents, which reads and
            // clears the list.
            lock (_fileEventsCache)
            {
                _fileEventsCache.Add(e);
            }

            // Once 500 or more events are waiting, they are applied at once on the calling thread,
            // keeping the buffer bounded.
            if (_fileEventsCache.Count >= 500)
            {
                FlushCache();
            }
        }

        /// <summary>
        /// Applies buffered events in three steps: merge to one kind per path, sort into changed
        /// and deleted, then delete and re-add rows. The early returns skip all database work when
        /// nothing is left to apply.
        /// </summary>
        void FlushCache()
        {
            if (_fileEventsCache.Count == 0)
            {
                return;
            }

            var merged = new Dictionary<string, System.IO.WatcherChangeTypes>();
            MergeCachedFileEvents(merged);

            if (merged.Count == 0)
            {
                return;
            }

            var changed = new Dictionary<string, bool>();
            var deleted = new List<string>();
            AssortFileEvents(merged, changed, deleted);

            if (changed.Count == 0 && deleted.Count == 0)
            {
                return;
            }

            // Every touched path, changed or deleted, is removed with its subtree first, so
            // changed paths are re-added from disk without leaving stale children.
            RemoveFilesForPaths(merged.Keys);

            if (changed.Count > 0)
            {
                // Only created and changed paths are re-added; deleted ones stay removed.
                AddFilesForPaths(changed);
            }
        }

        /// <summary>
        /// Outcome of refreshing one row from disk: keep the updated row, drop it, or drop it and
        /// rescan the path.
        /// </summary>
        enum UpdateResult
        {
            Ok,
            Remove,
            Reload
        }
        /// <summary>
        /// Receives the changed map from AssortFileEvents, where true means Created and false means
        /// Changed. It fills remove and reload sets, drops each handled key from paths, then
        /// rescans every path still left.
        /// </summary>
        void AddFilesForPaths(Dictionary<string, bool> paths)
        {
            var remove = new HashSet<string>();
            var reload = new HashSet<string>();

            var files = new List<JobIndexingFile>();

            foreach (var file in files)
            {
                var path = file.FullName;

                switch (UpdateFileFromPath(file, path))
                {
                    case UpdateResult.Remove:
                        remove.Add(path);
                        break;
                    case UpdateResult.Reload:
                        remove.Add(path);
                        reload.Add(path);
                        break;
                    case UpdateResult.Ok:
                    default:
                        // 文件夹有修改则全部重新生成
                        if (file.IsDirectory)
                        {
                            bool isChanged = false;
                            if (paths.TryGetValue(path, out isChanged) && isChanged)
                            {
                                // A folder that was Created is rescanned whole, so its contents
                                // are indexed too.
                                remove.Add(path);
                                reload.Add(path);
                            }
                        }
                        break;
                }

                // Dropping the key keeps a handled path out of the leftover set added at the end.
                paths.Remove(path);
            }

            // Any path the loop did not handle is rescanned from disk.
            reload.UnionWith(paths.Keys);

            if (remove.Count > 0)
            {
                // Removal runs before reload so a reloaded path is written fresh instead of
                // clashing with the unique Path index.
                RemoveFilesForPaths(remove);
            }

            if (reload.Count > 0)
            {
                InsertOrUpdateFilesForPaths(reload);
            }
        }
        /// <summary>
        /// Re-reads path from disk into file. A null instance, an excluded entry or any exception
        /// means Remove; a switch between file and folder means Reload, so a folder's contents get
        /// scanned; otherwise file.Update copies the fresh values and the result is Ok.
        /// </summary>
        UpdateResult UpdateFileFromPath(JobIndexingFile file, string path)
        {
            try
            {
                var ff = JobIndexingFile.CreateInstance(path);
                if (ff == null)
                {
                    return UpdateResult.Remove;
                }

                if (Utilities.Common.PathHelper.IsExcludedFile(ff.FullName, ff.Attributes))
                {
                    return UpdateResult.Remove;
                }

                // E.g. a file replaced by a folder of the same name differs in the Directory bit
                // and is reloaded.
                if ((ff.Attributes & FileAttributes.Directory) != (file.Attributes & FileAttributes.Directory))
                {
                    return UpdateResult.Reload;
                }

                file.Update(ff);
            }
            catch (Exception)
            {
                return UpdateResult.Remove;
            }

            return UpdateResult.Ok;
        }
        /// <summary>
        /// For each path, RemoveFile deletes the exact row and RemoveDirectory every row under path
        /// plus separator, e.g. c:\a removes c:\a and c:\a\x.txt but not c:\ab. All paths share one
        /// transaction, and a failed commit is rolled back.
        /// </summary>
        public void RemoveFilesForPaths(IEnumerable<string> paths)
        {
            if (TransactionBegin() == SqliteError.SQLITE_OK)
            {
                foreach(var path in paths)
                {
                    RemoveFile(path);
                    RemoveDirectory(path);
                }
                if (TransactionCommit() != SqliteError.SQLITE_OK)
                {
                    TransactionRollback();
                }
            }
        }

        /// <summary>
        /// Scans paths on disk, folders recursively, into dict keyed by FullName, updates rows that
        /// already exist by their Id, then inserts the rest, each group in its own transaction.
        /// </summary>
        void InsertOrUpdateFilesForPaths(HashSet<string> paths)
        {
            var dict = new Dictionary<string, FileSystemInfo>();
            EnumerateFiles(paths, dict);

            if (dict.Count > 0)
            {
                // The unique index on Path would reject inserting a path already present, so those
                // rows are updated by Id instead.
                var existed = GetExistedFiles(dict);

                if (existed.Count > 0 && TransactionBegin() == SqliteError.SQLITE_OK)
                {
                    foreach (var path in existed.Keys)
                    {
                        var file = JobIndexingFile.CreateInstance(dict[path]);
                        UpdateOneFile(existed[path], file);

                        // Dropping updated paths leaves dict holding only the paths still to
                        // insert.
                        dict.Remove(path);
                    }

                    if (TransactionCommit() != SqliteError.SQLITE_OK)
                    {
                        TransactionRollback();
                    }
                }
                
                if (dict.Count > 0)
                {
                    if (TransactionBegin() == SqliteError.SQLITE_OK)
                    {
                        foreach (var path in dict.Keys)
                        {
                            var file = JobIndexingFile.CreateInstance(dict[path]);
                            InsertOneFile(file);
                        }
                        if (TransactionCommit() != SqliteError.SQLITE_OK)
                        {
                            TransactionRollback();
                        }
                    }
                    dict.Clear();
                }
            }
        }

        /// <summary>
        /// Maps each path that already has a row to its Id; paths without a row (GetFileId gives
        /// -1) are left out.
        /// </summary>
        Dictionary<string, int> GetExistedFiles(Dictionary<string, FileSystemInfo> dict)
        {
            var files = new Dictionary<string, int>();

            var paths = dict.Keys;
            if (paths != null)
            {
                foreach (var path in paths)
                {
                    int fileId = GetFileId(path);
                    // AUTOINCREMENT ids start at 1, so any positive value is a real row.
                    if(fileId > 0)
                    {
                        files.Add(path, fileId);
                    }
                }
            }

            return files;
        }
        /// <summary>
        /// Returns the row Id for path, or -1 when the query fails or does not yield exactly one
        /// row. The path is lowercased to match the stored key.
        /// </summary>
        public int GetFileId(string path)
        {
            int fileId = -1;

            var escapePath = EscapeSpecialString(path.ToLower());
            string sql = string.Format(SELECT_FILE_ID_SQL, escapePath);
            int rowCount = 0;
            int columnCount = 0;
            long llVM = 0;
            var b = QuerySQL(sql, ref rowCount, ref columnCount, ref llVM);
            if (b)
            {
                if (rowCount == 1)
                {
                    var str = GetFieldValue(llVM, 0);
                    if (str != null)
                    {
                        fileId = Convert.ToInt32(str);
                    }
                }
                FreeResultset(llVM);
            }

            return fileId;
        }
        /// <summary>
        /// Turns each path into a DirectoryInfo if a folder exists there, otherwise a FileInfo,
        /// skipping any path whose check throws, then walks them with the overload below.
        /// </summary>
        void EnumerateFiles(IEnumerable<string> paths, Dictionary<string, FileSystemInfo> dict)
        {
            var infos = new List<FileSystemInfo>();

            foreach (var item in paths)
            {
                try
                {
                    if (Directory.Exists(item))
                    {
                        infos.Add(new DirectoryInfo(item));
                    }
                    else
                    {
                        infos.Add(new FileInfo(item));
                    }
                }
                catch (Exception)
                {

                }
            }

            EnumerateFiles(infos, dict);
        }
        /// <summary>
        /// Recursively adds each info and, for folders, everything beneath it to dict by FullName.
        /// An excluded entry is skipped together with its whole subtree, and an entry whose reading
        /// throws is skipped alone. A later entry with the same FullName replaces the earlier one.
        /// </summary>
        void EnumerateFiles(IEnumerable<FileSystemInfo> infos, Dictionary<string, FileSystemInfo> dict)
        {
            foreach (var info in infos)
            {
                try
                {
                    if (Utilities.Common.PathHelper.IsExcludedFile(info.FullName, info.Attributes))
                    {
                        continue;
                    }

                    if (info is DirectoryInfo)
                    {
                        // Recursion depth follows folder depth; children are added before the
                        // folder itself.
                        EnumerateFiles((info as DirectoryInfo).EnumerateFileSystemInfos(), dict);
                    }

                    if (!dict.ContainsKey(info.FullName))
                    {
                        dict.Add(info.FullName, info);
                    }
                    else
                    {
                        dict[info.FullName] = info;
                    }
                }
                catch(Exception)
                {

                }
            }
        }

        /// <summary>
        /// Created paths go to changed with true, Changed with false, and Deleted to the list.
        /// Renamed never arrives here, as the merge turns it into Deleted plus Created. Keys come
        /// from a dictionary, so changed.Add never meets a duplicate.
        /// </summary>
        void AssortFileEvents(Dictionary<string, System.IO.WatcherChangeTypes> dict, Dictionary<string, bool> changed, List<string> deleted)
        {
            foreach (var e in dict)
            {
                switch (e.Value)
                {
                    case System.IO.WatcherChangeTypes.Created:
                        changed.Add(e.Key, true);
                        break;

                    case System.IO.WatcherChangeTypes.Changed:
                        changed.Add(e.Key, false);
                        break;

                    case System.IO.WatcherChangeTypes.Deleted:
                        deleted.Add(e.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Collapses events to one final kind per path. Created then Changed stays Created. Deleted
        /// then Changed becomes Changed. A rename becomes Deleted for the old path plus Created for
        /// the new path. A path reported deleted that exists on disk is taken as Changed, since its
        /// Deleted can arrive after its Created. The cache is cleared under the same lock, so no
        /// event is lost or applied twice.
        /// </summary>
        void MergeCachedFileEvents(Dictionary<string, System.IO.WatcherChangeTypes> merged)
        {
            lock (_fileEventsCache)
            {
                foreach (var e in _fileEventsCache)
                {
                    // E.g. Created a, Changed a, Renamed a to b gives a: Deleted and b: Created.
                    switch (e.ChangeType)
                    {
                        case System.IO.WatcherChangeTypes.Changed:
                            System.IO.WatcherChangeTypes oldType;
                            if (!merged.TryGetValue(e.FullPath, out oldType) || oldType == System.IO.WatcherChangeTypes.Deleted)
                            {
                                merged[e.FullPath] = System.IO.WatcherChangeTypes.Changed;
                            }
                            break;
                        case System.IO.WatcherChangeTypes.Created:
                            merged[e.FullPath] = System.IO.WatcherChangeTypes.Created;
                            break;
                        case System.IO.WatcherChangeTypes.Deleted:
                            // The disk check runs at merge time, so it reflects disk when the
                            // flush happens, not when the event fired.
                            merged[e.FullPath] = File.Exists(e.FullPath) || Directory.Exists(e.FullPath) ? System.IO.WatcherChangeTypes.Changed : System.IO.WatcherChangeTypes.Deleted;
                            break;
                        case System.IO.WatcherChangeTypes.Renamed:
                            merged[(e as System.IO.RenamedEventArgs).OldFullPath] = System.IO.WatcherChangeTypes.Deleted;
                            merged[e.FullPath] = System.IO.WatcherChangeTypes.Created;
                            break;
                    }
                }

                _fileEventsCache.Clear();
            }
        }
        /// <summary>
        /// Deletes only the row for this exact path; logs and returns false when the statement
        /// fails.
        /// </summary>
        protected bool RemoveFile(string filePath)
        {
            long cCols = 0;
            var escapePath= EscapeSpecialString(filePath.ToLower());

            string sql = string.Format(DELETE_FILE_AND_DIRECTORY_SQL, escapePath);
            if (ExecuteSQL(sql, ref cCols) != SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.ErrorFormat("RemoveFile ExecuteSQL Failed1:{0}", sql);
                return false;
            }

            return true;
        }

        protected bool RemoveDirectory(string filePath)
        {
            long cCols = 0;
            // The trailing separator limits the prefix delete to the folder's contents, so sibling
            // folders sharing a name prefix are kept.
            if (!filePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                filePath += System.IO.Path.DirectorySeparatorChar;
            }
            var escapePath = EscapeSpecialString(filePath.ToLower());

            // E.g. c:\data becomes c:\data\, so the first 8 characters of Path are compared.
            string sql = string.Format(DELETE_FILE_FROM_DIRECTORY_SQL, filePath.Length, escapePath);
            if (ExecuteSQL(sql, ref cCols) != SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.ErrorFormat("RemoveDirectory ExecuteSQL Failed:{0}", sql);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds one row. A null file or an empty name is skipped and counts as success. Path gets
        /// the lowercased escaped name, FullName the escaped name in its own case.
        /// </summary>
        protected SqliteError InsertOneFile(IndexingFile idxFile)
        {
            SqliteError error = SqliteError.SQLITE_OK;
            if (idxFile == null)
            {
                return error;
            }
            if (string.IsNullOrEmpty(idxFile.FullName))
            {
                LogHelper.IndexLogger.Info("InsertOneFile, This is's path is null or empty");
                return error;
            }
            var escapePath= EscapeSpecialString(idxFile.FullName);
            long cCols = 0;
            // Only the Directory flag survives; every other entry is stored as Archive, so hidden
            // or read-only flags are not kept.
            var fileAttr = ((idxFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory ? FileAttributes.Directory : FileAttributes.Archive);
            string sql = string.Format(INSERT_SQL,
                escapePath.ToLower(),
                escapePath,
                idxFile.Length,
                (int)fileAttr,
                idxFile.CreationTime.Ticks,
                idxFile.ModificationTime.Ticks);
            if (ExecuteSQL(sql, ref cCols) != SqliteError.SQLITE_OK)
            {
                LogHelper.IndexLogger.ErrorFormat("InsertOneFile ExecuteSQL Failed:{0}", escapePath);
                // On failure the connection's last SQLite error is returned instead of OK.
                error = LastError();
            }

            return error;
        }
        /// <summary>
        /// Rewrites the row with this Id from idxFile, with attributes reduced as in InsertOneFile.
        /// Returns false for a null file, an Id of zero or less such as GetFileId's -1, or a failed
        /// statement.
        /// </summary>
        protected bool UpdateOneFile(int fileId, IndexingFile idxFile)
        {
            if (idxFile == null || fileId <= 0)
            {
                return false;
            }
            long cCols = 0;
            var escapePath= EscapeSpecialString(idxFile.FullName);
            var fileAttr = ((idxFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory ? FileAttributes.Directory : FileAttributes.Archive);
            string sql = string.Format(UPDATE_FILE_SQL,
                escapePath, 
                idxFile.Length, 
                (int)fileAttr,
                idxFile.CreationTime.Ticks,
                idxFile.ModificationTime.Ticks,
                fileId);
            if (ExecuteSQL(sql, ref cCols) != SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.ErrorFormat("UpdateOneFile ExecuteSQL Failed:{0}", escapePath);
                return false;
            }

            return true;
        }

    }
}
