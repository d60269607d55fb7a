/*
 * Keeps a per-prefix SQLite catalogue of backed-up files and key/value settings on top of
 * NativeDatabase, building statements by formatting escaped values into fixed SQL templates.
 * Construction derives the file name from the highest declared schema version's major number,
 * copies the newest older-major file into place when the target is missing, then opens the file,
 * runs setup for every declared version newer than the stored one, verifies the result and closes
 * it again. Later calls reopen on demand through EnsureIsOpen. File lookups go through
 * PrepareBackupDbFiles, which either loads every row into a dictionary keyed by lower-cased path
 * or leaves GetFile querying SQLite per path; CleanBackupDbFiles drops that cache. Times are
 * stored as DateTime tick counts and read back with Kind set to Utc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Models;
using NorveTor.Native;
using Utilities.Common;

namespace NorveTor.Database
{
    public class BackupDatabaseEx : NativeDatabase
    {
        /// <summary>
        /// Builds "&lt;prefix&gt;.&lt;version&gt;.db" inside the database folder, so prefix "jobA"
        /// with version 1 gives DatabaseFolder\jobA.1.db; the major number is part of the name, so
        /// each major schema gets its own file.
        /// </summary>
        private static string GenerateDatabaseFilePath(string fileNamePrefix, int version)
        {
            return Path.Combine(FolderDefine.DatabaseFolder, fileNamePrefix + "." + version + ".db");
        }
        /// <summary>
        /// The highest Version in databaseVersions, currently 1.0; First() would throw if the list
        /// were empty, so at least one entry must stay declared.
        /// </summary>
        public static Version RequiredDataStoreSchemeVersion
        {
            get { return (databaseVersions.OrderByDescending(v => v.Version)).First().Version; }
        }

        #region SQL
        private const string DELETE_ALL_RECORDS = "DELETE FROM BackupDbFiles;";
        /// <summary>
        /// Placeholders 0 to 10 follow the column list in order; the text columns 0 and 2 are
        /// quoted in the template, so their values must be escaped before formatting, and the time
        /// columns take tick counts.
        /// </summary>
        private const string INSERT_SQL = "INSERT INTO BackupDbFiles(LocalFilePath, LocalFileSize, BackedupFileId, MediaType, BackedupFileSize, \r\n            LocalFileState, LastBackedupTime, ModiticationTime, ModiticationTimeLocal, CreationTime, CreationTimeLocal)\r\n            VALUES('{0}', {1}, '{2}', {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10});";
        /// <summary>
        /// Placeholders 0 to 10 match INSERT_SQL, and placeholder 11 is the row Id that picks the
        /// record, so every stored field is overwritten at once.
        /// </summary>
        private const string UPDATE_SQL = @"UPDATE [BackupDbFiles] SET LocalFilePath='{0}', LocalFileSize={1}, BackedupFileId='{2}', MediaType ={3}, BackedupFileSize={4}, 
            LocalFileState={5}, LastBackedupTime={6}, ModiticationTime={7}, ModiticationTimeLocal={8}, CreationTime={9}, CreationTimeLocal={10} WHERE Id={11}";
        /// <summary>
        /// The column order here fixes the indexes read back in GetFiles and GetFileByPath: 0 is
        /// Id, 1 LocalFilePath, through 11 CreationTimeLocal; changing the list means changing
        /// those reads too.
        /// </summary>
        private const string SELECT_ALL_FILES = @"SELECT [Id], [LocalFilePath], [LocalFileSize], [BackedupFileId], [MediaType], [BackedupFileSize], 
            [LocalFileState], [LastBackedupTime], [ModiticationTime], [ModiticationTimeLocal], [CreationTime], [CreationTimeLocal]
            FROM BackupDbFiles;";

        private const string SELECT_ONE_FILE_BY_PATH = @"SELECT [Id], [LocalFilePath], [LocalFileSize], [BackedupFileId], [MediaType], [BackedupFileSize], 
            [LocalFileState], [LastBackedupTime], [ModiticationTime], [ModiticationTimeLocal], [CreationTime], [CreationTimeLocal]
            FROM BackupDbFiles WHERE LocalFilePath='{0}';";

        /// <summary>
        /// Matches rows whose first {0} characters equal {1}; for a prefix "C:\Data\" the filter
        /// becomes substr([LocalFilePath], 1, 8)='C:\Data\'.
        /// </summary>
        private const string SELECT_ALL_FILES_PATH_STARTWITH = @"SELECT [Id], [LocalFilePath], [LocalFileSize], [BackedupFileId], [MediaType], [BackedupFileSize], 
            [LocalFileState], [LastBackedupTime],[ModiticationTime], [ModiticationTimeLocal], [CreationTime], [CreationTimeLocal]
            FROM BackupDbFiles WHERE (substr([LocalFilePath], 1, {0})='{1}');";
        private const string SELECT_FILES_COUNT = @"SELECT COUNT(*) FROM BackupDbFiles;";

        private const string SELECT_ONE_CONFIG = "SELECT [Id], [key], [value] FROM Configurations WHERE key='{0}';";
        private const string SELECT_ALL_CONFIG = "SELECT [Id], [key], [value] FROM Configurations;";
        private const string REMOVE_ONE_CONFIG = "DELETE FROM Configurations WHERE key='{0}';";
        private const string INSERT_ONE_CONFIG = "INSERT INTO Configurations(key, value) VALUES('{0}', '{1}');";
        #endregion

        #region  CREATE_TABLE_SQL

        private static string[] CREATE_TABLE_SQL = new string[] {
           "BEGIN TRANSACTION;",
           "PRAGMA encoding = \"UTF-16\";",
           "PRAGMA user_version = 1;" ,
           "PRAGMA temp_store = MEMORY;",
         @"CREATE TABLE BackupDbFiles (
                Id integer PRIMARY KEY AUTOINCREMENT,
                -- Properties
                LocalFilePath text NOT NULL COLLATE NOCASE,
	            LocalFileSize integer NOT NULL default 0,
	            BackedupFileId text,
	            MediaType integer NOT NULL default 0,
	            BackedupFileSize integer NOT NULL default 0,
	            LocalFileState integer NOT NULL default 0,
	            LastBackedupTime timestamp NOT NULL,
	            ModiticationTime timestamp NOT NULL, 
	            ModiticationTimeLocal timestamp,
	            CreationTime timestamp NOT NULL,
	            CreationTimeLocal timestamp,
	            HashAlgorithm integer,
	            HashValue text
            );",
            "CREATE INDEX IX_Files_LocalFilePath ON BackupDbFiles (LocalFilePath);",
            @"CREATE TABLE Configurations (
                -- Navigation keys
                Id integer PRIMARY KEY AUTOINCREMENT,
                -- Properties
                Key text NOT NULL COLLATE NOCASE,
                Value text NOT NULL COLLATE NOCASE
            );",
            "CREATE UNIQUE INDEX IX_Configurations_Key ON Configurations(Key);",
            "END TRANSACTION;"
        };
        #endregion

        #region Database Version

        /// <summary>
        /// Each entry is one schema step; UpgradeDatabase applies every entry newer than the stored
        /// version in ascending order, and the newest entry's major number also names the database
        /// file.
        /// </summary>
        private static readonly List<DatabaseExVersion> databaseVersions = new List<DatabaseExVersion>()
        {
            new DatabaseExVersion()
            {
                SetupScript = CREATE_TABLE_SQL,
                CustomSetupAction = NullCustomSetupAction,
                Version = new Version(1, 0)
            }
        };

        /// <summary>
        /// Invoked by UpgradeDatabase after a version's script runs; it does nothing, so version
        /// 1.0 relies on its script alone.
        /// </summary>
        private static void NullCustomSetupAction(Version version)
        {
            //DatabaseExVersion use default upgrade action
        }

        #endregion

        /// <summary>
        /// Row-count limit for PrepareBackupDbFiles: up to 100000 rows are loaded into memory, and
        /// 100001 or more are looked up with one query per path.
        /// </summary>
        private const long MAX_MEMORY_MODE_FILE_COUNT = 100000;
        /// <summary>
        /// Kept so the instance remembers which prefix its database file name was built from.
        /// </summary>
        string fileNamePrefix;
        /// <summary>
        /// The order matters: the path must exist before an older file can be copied to it, and the
        /// copy must happen before UpgradeDatabase so that a copied older file gets upgraded
        /// instead of a new one being created.
        /// </summary>
        public BackupDatabaseEx(string fileNamePrefix)
        {
            this.fileNamePrefix = fileNamePrefix;
            _dbFilePath = GenerateDatabaseFilePath(fileNamePrefix, RequiredDataStoreSchemeVersion.Major);
            CopyOlderDatabase(fileNamePrefix, _dbFilePath);
            UpgradeDatabase();
        }

        /// <summary>
        /// Only acts when the current-major file is absent. It walks major numbers downward from
        /// required-1 to 1 and copies the first file found, so with required major 3 it tries
        /// &lt;prefix&gt;.2.db and then &lt;prefix&gt;.1.db; with major 1 the loop does not run at
        /// all.
        /// </summary>
        private static void CopyOlderDatabase(string fileNamePrefix, string dataStoreFilePath)
        {
            try
            {
                if (File.Exists(dataStoreFilePath) == false)
                {
                    int olderDbVersion = RequiredDataStoreSchemeVersion.Major - 1;
                    while (olderDbVersion > 0)
                    {
                        string olderDbPath = GenerateDatabaseFilePath(fileNamePrefix, olderDbVersion);
                        if (File.Exists(olderDbPath))
                        {
                            File.Copy(olderDbPath, dataStoreFilePath);
                            break;
                        }
                        olderDbVersion--;
                    }
                }
            }
            catch (Exception e)
            {
                // Copy or existence failures are logged and swallowed, so construction continues
                // and UpgradeDatabase works against whatever is at the target path.
                LogHelper.DefaultLogger.Error("CopyOlderDatabase", e);
            }
        }

        #region Migration / Upgrade / Downgrade

        /// <summary>
        /// If Open fails, the method returns before any version check, so no exception reaches the
        /// constructor in that case.
        /// </summary>
        private void UpgradeDatabase()
        {
            SqliteError serr = this.Open();
            if (serr != SqliteError.SQLITE_OK)
            {
                return;
            }
            // A new, empty file reports user_version 0, so its version is 0.0 and every declared
            // version is newer than it.
            Version dataStoreSchemeVersion = GetCurrentDataStoreSchemeVersion();
            // Filters to the versions above the stored one and sorts them ascending, so setup
            // steps run oldest first.
            var upgradeVersions = databaseVersions
                .Where(v => dataStoreSchemeVersion < v.Version)
                .OrderBy(v => v.Version);

            foreach (DatabaseExVersion databaseVersion in upgradeVersions)
            {
                if (databaseVersion.SetupScript != null)
                {
                    // Every statement of the creation script, including its BEGIN and END
                    // TRANSACTION entries, is executed separately; the row count from each is
                    // discarded.
                    foreach (var script in CREATE_TABLE_SQL)
                    {
                        Int64 rowCount = 0;
                        this.ExecuteSQL(script, ref rowCount);
                    }
                }

                if (databaseVersion.CustomSetupAction != null)
                {
                    databaseVersion.CustomSetupAction.Invoke(databaseVersion.Version);
                }
            }

            // The version is read again after setup because the script changes user_version; for a
            // fresh file, 0.0 becomes 1.0, which equals the required 1.0 and passes.
            Version requiredVersion = RequiredDataStoreSchemeVersion;
            Version currentDataStoreSchemeVersion = GetCurrentDataStoreSchemeVersion();
            // Throws when the stored major differs from the required major, or when the stored
            // version is still below the required one. A stored 2.0 against a required 1.0 fails
            // on the major check even though it is newer.
            if ((requiredVersion.Major != currentDataStoreSchemeVersion.Major) ||
                    requiredVersion > currentDataStoreSchemeVersion)
            {
                string message = string
                    .Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Incompatible database version found in \"{0}\".\nExpected version: {1}\nFound version: {2}",
                        _dbFilePath, requiredVersion, currentDataStoreSchemeVersion);
                LogHelper.DefaultLogger.Error(message);
                throw new InvalidDatabaseException(message);
            }

            this.Close();
        }
        
        /// <summary>
        /// An empty path short-circuits to SQLITE_NOTFOUND without calling into the native open.
        /// </summary>
        public override SqliteError Open()
        {
            if (string.IsNullOrEmpty(this._dbFilePath))
            {
                return SqliteError.SQLITE_NOTFOUND;
            }
            return OpenDatebase();
        }


        #endregion


        /// <summary>
        /// Empty all records of all tables
        /// </summary>
        public void CleanAll()
        {
            // Only the BackupDbFiles rows are deleted; the Configurations table is left as it is.
            EnsureIsOpen();

            long rowCount = 0;
            ExecuteSQL(DELETE_ALL_RECORDS, ref rowCount);
        }


        /// <summary>
        /// Opens only when IsOpen is false and discards Open's result, so callers continue even if
        /// opening failed.
        /// </summary>
        private void EnsureIsOpen()
        {
            if (!IsOpen) Open();
        }


        private Version GetCurrentDataStoreSchemeVersion()
        {
            Version currentVersion = new Version();

            EnsureIsOpen();

            currentVersion = new Version(
                Convert.ToInt32(GetPragmaValue("PRAGMA user_version;")),
                0);
            // A user_version of 0 marks a database whose script has not run yet; the
            // Configurations table may not exist then, so the lookup below is skipped.
            if (currentVersion.Major == 0)
            {
                return currentVersion;
            }

            // Prior to version 1.1 there was not database version 
            // configuration for the database.  Once 1.1 is the current version 
            // just return from here.
            // ***说明: 老版本没有记录configuration中的DB版本数据***
            Configuration config = GetConfigByKey("Database.Version");
            Version storeVersion;
            if (config != null &&
                !string.IsNullOrEmpty(config.Value) &&
                Version.TryParse(config.Value, out storeVersion))
            {
                currentVersion = storeVersion;
            }
            return currentVersion;
        }

        #region  BackupDbFile

        /// <summary>
        /// Insert a file to the database
        /// </summary>
        /// <returns>True if it successfully inserts the file, otherwise false.</returns>
        private bool InertOneFile(BackupDbFile oneFile)
        {
            // Reports success per row; InsertFiles runs this inside its own transaction and
            // ignores the result, so a failed row is visible only in the debug log.
            bool result = true;
            long rowCount = 0;
            string localFilePath = EscapeSpecialString(oneFile.LocalFilePath);
            // A null BackedupFileId is stored as an empty string, not as SQL NULL, so it reads
            // back as "" instead of null.
            string backedupFileId = string.Empty;
            if (oneFile.BackedupFileId != null)
            {
                backedupFileId = EscapeSpecialString(oneFile.BackedupFileId);
            }
            // Times go in as DateTime.Ticks, and null local times go in as 0. On reading, a stored
            // 0 is non-empty text and becomes a DateTime with tick 0 (DateTime.MinValue), not
            // null.
            string insertSql = string.Format(INSERT_SQL,
                localFilePath, oneFile.LocalFileSize, backedupFileId,
                (int)oneFile.MediaType, oneFile.BackedupFileSize, (int)oneFile.LocalFileState, oneFile.LastBackedupTime.Ticks, oneFile.ModiticationTime.Ticks,
                oneFile.ModiticationTimeLocal == null ? 0 : (long)oneFile.ModiticationTimeLocal.Value.Ticks, oneFile.CreationTime.Ticks,
                oneFile.CreationTimeLocal == null ? 0 : (long)oneFile.CreationTimeLocal.Value.Ticks
                );
            if (ExecuteSQL(insertSql, ref rowCount) != SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.DebugFormat("ExecuteSQL Failed:{0}", localFilePath);
                result = false;
            }
            return result;
        }


        /// <summary>
        /// All rows go in under one transaction. If the commit fails, the rollback discards the
        /// whole batch; if TransactionBegin fails, no row is attempted. The count logged at the end
        /// is the input size, not the number of rows stored.
        /// </summary>
        public bool InsertFiles(IList<BackupDbFile> dbFiles)
        {
            EnsureIsOpen();

            if (TransactionBegin() == SqliteError.SQLITE_OK)
            {
                foreach (var oneFile in dbFiles)
                {
                    InertOneFile(oneFile);
                }
                if (TransactionCommit() != SqliteError.SQLITE_OK)
                {
                    LogHelper.DefaultLogger.Debug("TransactionCommit Failed");
                    TransactionRollback();
                }
            }
            LogHelper.DefaultLogger.DebugFormat("InsertFile Count:{0}", dbFiles.Count);
            return true;
        }
        /// <summary>
        /// Get all the files in DB
        /// </summary>
        /// <returns>list of files</returns>
        private Dictionary<string, BackupDbFile> GetAllFiles()
        {
            // Keys are lower-cased paths. Paths that differ only in case collapse to the first row
            // returned, and later duplicates are dropped.
            Dictionary<string, BackupDbFile> map = new Dictionary<string, BackupDbFile>();
            var files = GetFiles(SELECT_ALL_FILES);
            foreach (var file in files)
            {
                var key = file.LocalFilePath.ToLower();
                if (!map.ContainsKey(key))
                    map.Add(key, file);
            }
            return map;
        }
        /// <summary>
        /// Returns 0 when the query fails or yields no value; the result set is freed only after a
        /// successful query.
        /// </summary>
        public long GetFilesCount()
        {
            EnsureIsOpen();
            long filesCount = 0;
            int row = 0, col = 0;
            long llVM = 0;

            if (QuerySQL(SELECT_FILES_COUNT, ref row, ref col, ref llVM))
            {
                LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", this._cookie, SELECT_FILES_COUNT, row, col, llVM);
                if (row > 0)
                {
                    string columnValue = GetFieldValue(llVM, 0);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        filesCount = Convert.ToInt64(columnValue);
                    }
                }
                FreeResultset(llVM);
            }
            LogHelper.DefaultLogger.InfoFormat("GetFilesCount, Count={0}", filesCount);
            return filesCount;
        }
        /// <summary>
        /// 如果文件数量较大，则使用小内存模式+SQLite;
        /// 否则使用内存模式
        /// </summary>
        /// <returns></returns>
        public bool PrepareBackupDbFiles()
        {
            EnsureIsOpen();
            // For example, 100000 rows fills the in-memory map, while 100001 switches GetFile to
            // per-path queries. The method returns false in both branches.
            if (GetFilesCount() > MAX_MEMORY_MODE_FILE_COUNT)
            {
                isMemoryCachMode = false;
            }
            else
            {
                isMemoryCachMode = true;
                _tmpDbFileMap = GetAllFiles();
            }
            return false;
        }

        /// <summary>
        /// In memory mode the dictionary lookup is exact, so the caller must pass an already
        /// lower-cased path. In query mode the NOCASE column makes case irrelevant. When no map is
        /// loaded, even with the flag still true, the lookup falls through to SQLite.
        /// </summary>
        public BackupDbFile GetFile(string filePathLwr)
        {
            BackupDbFile file = null;
            if (isMemoryCachMode && _tmpDbFileMap != null)
            {
                if (_tmpDbFileMap.ContainsKey(filePathLwr))
                {
                    file = _tmpDbFileMap[filePathLwr];
                }
            }
            else
            {
                // GetFileByPath does not open the connection itself, so this branch relies on the
                // connection already being open, as PrepareBackupDbFiles leaves it.
                return GetFileByPath(filePathLwr);
            }
            return file;
        }

        /// <summary>
        /// Cache filled by PrepareBackupDbFiles; null whenever no preparation has happened or
        /// CleanBackupDbFiles has run.
        /// </summary>
        Dictionary<string, BackupDbFile> _tmpDbFileMap;
        /// <summary>
        /// Chooses between the dictionary and per-path queries in GetFile; it is only meaningful
        /// together with a non-null _tmpDbFileMap.
        /// </summary>
        bool isMemoryCachMode = true;
        /// <summary>
        /// //remove  files cache, close db if isCloseDb
        /// </summary>
        /// <param name="isCloseDb"></param>
        public void CleanBackupDbFiles(bool isCloseDb)
        {
            // Resetting the flag to true while nulling the map means GetFile falls back to SQLite
            // queries until PrepareBackupDbFiles runs again.
            isMemoryCachMode = true;
            if (_tmpDbFileMap != null)
            {
                _tmpDbFileMap.Clear();
                _tmpDbFileMap = null;
            }
            if (isCloseDb) Close();
        }

        /// <summary>
        /// Reads only the first matching row and returns null when nothing matches. Numeric and
        /// time columns are set only when their text is non-empty, while text columns are copied
        /// whenever non-null.
        /// </summary>
        private BackupDbFile GetFileByPath(string filePathLwr)
        {
            BackupDbFile file = null;

            // Select the row
            int row = 0, col = 0;
            long llVM = 0;

            string filepath = EscapeSpecialString(filePathLwr);

            // The '=' comparison runs against a NOCASE column, so "c:\a.txt" matches a row stored
            // as "C:\A.txt".
            string sql = string.Format(
                SELECT_ONE_FILE_BY_PATH, filepath);
            if (QuerySQL(sql, ref row, ref col, ref llVM))
            {
                if (row > 0)
                {
                    file = new BackupDbFile();
                    string columnValue = GetFieldValue(llVM, 0);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.Id = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 1);
                    if (null != columnValue)
                    {
                        file.LocalFilePath = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 2);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.LocalFileSize = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 3);
                    if (null != columnValue)
                    {
                        file.BackedupFileId = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 4);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.MediaType = (MediaType)Convert.ToInt32(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 5);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.BackedupFileSize = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 6);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.LocalFileState = (LocalFileState)Convert.ToInt32(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 7);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        // Each tick count becomes a UTC DateTime whatever kind the value had when
                        // it was written.
                        file.LastBackedupTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 8);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.ModiticationTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 9);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.ModiticationTimeLocal = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 10);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.CreationTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 11);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.CreationTimeLocal = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                }

                // Even though the query collapse automatically free the resultset, we always free it by (ourself).
                FreeResultset(llVM);
            }
            return file;
        }

        /// <summary>
        /// Get the files which start with certain path
        /// </summary>
        /// <param name="startWith">file path</param>
        /// <returns>BackupDbFile</returns>
        public IList<BackupDbFile> GetFilesStartWith(string startWith)
        {
            //Escape special characters
            string correctStartWith = EscapeSpecialString(startWith);
            // The length is taken from the unescaped input because the stored value holds the real
            // characters, while the escaped text is used only inside the quoted literal. A null
            // prefix gives length 0.
            int startWithLength = startWith == null ? 0 : startWith.Length;
            string sql = string.Format(SELECT_ALL_FILES_PATH_STARTWITH, startWithLength, correctStartWith);
            return GetFiles(sql);
        }

        /// <summary>
        /// Walks rows 1 through row, reading each column by its index in the SELECT list and
        /// advancing with NextRow after every row, including rows that are skipped.
        /// </summary>
        private IList<BackupDbFile> GetFiles(string sql)
        {
            IList<BackupDbFile> files = new List<BackupDbFile>();
            EnsureIsOpen();
            // Select the row
            int row = 0, col = 0;
            long llVM = 0;
            if (QuerySQL(sql, ref row, ref col, ref llVM))
            {
                LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", this._cookie, sql, row, col, llVM);
                for (int i = 1; i <= row; i++)
                {
                    BackupDbFile file = new BackupDbFile();
                    string LocalFilePath = null;

                    string columnValue = GetFieldValue(llVM, 0);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.Id = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 1);
                    if (null != columnValue)
                    {
                        file.LocalFilePath = columnValue;
                        LocalFilePath = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 2);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.LocalFileSize = Convert.ToInt64(columnValue);
                    }
                    //BackedupFileId
                    columnValue = GetFieldValue(llVM, 3);
                    if (null != columnValue)
                    {
                        file.BackedupFileId = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 4);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.MediaType = (MediaType)Convert.ToInt32(columnValue);
                    }
                    //BackedupFileSize
                    columnValue = GetFieldValue(llVM, 5);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.BackedupFileSize = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 6);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.LocalFileState = (LocalFileState)Convert.ToInt32(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 7);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.LastBackedupTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 8);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.ModiticationTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 9);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.ModiticationTimeLocal = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 10);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.CreationTime = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    columnValue = GetFieldValue(llVM, 11);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        file.CreationTimeLocal = new DateTime(Convert.ToInt64(columnValue), DateTimeKind.Utc);
                    }
                    // Rows whose path is null or empty are left out, so the list can be shorter
                    // than the row count.
                    if (!string.IsNullOrEmpty(LocalFilePath))
                        files.Add(file);

                    NextRow(llVM);
                }

                // Even though the query collapse automatically free the llVM, we always free it by (ourself).
                FreeResultset(llVM);
            }

            return files;
        }
          
        /// <summary>
        /// Update all stored fields of the file record
        /// </summary>
        /// <param name="dbFile">file record</param>
        /// <returns>True if it successfully updates the file, otherwise false.</returns>
        public bool UpdateOneFile(BackupDbFile dbFile)
        {
            EnsureIsOpen();

            long rowCount = 0;

            // Unlike InertOneFile, BackedupFileId is escaped without a null check. The row is
            // found by dbFile.Id, so the Id must come from an earlier read.
            string path = EscapeSpecialString(dbFile.LocalFilePath);
            string backupid = EscapeSpecialString(dbFile.BackedupFileId);
            string updateSql = string.Format(UPDATE_SQL, path, dbFile.LocalFileSize, backupid, (long)dbFile.MediaType, dbFile.BackedupFileSize,
                (long)dbFile.LocalFileState, dbFile.LastBackedupTime.Ticks, dbFile.ModiticationTime.Ticks, dbFile.ModiticationTimeLocal == null ? 0 : (long)dbFile.ModiticationTimeLocal.Value.Ticks, dbFile.CreationTime.Ticks,
                dbFile.CreationTimeLocal == null ? 0 : dbFile.CreationTimeLocal.Value.Ticks, dbFile.Id
                );
            return ExecuteSQL(updateSql, ref rowCount) == SqliteError.SQLITE_OK;
        }
        #endregion

        #region Configuration

        /// <summary>
        /// This method does not open the connection; on a closed database it logs an error and
        /// returns an empty list instead of querying.
        /// </summary>
        public List<Configuration> GetAllConfigs()
        {
            var configs =new  List<Configuration>();
            if (!IsOpen)
            {
                LogHelper.DefaultLogger.Error("GetAllConfigs, Database is not OPEN");
                return configs;
            }
          
            int row = 0, col = 0;
            long llVM = 0;

            if (QuerySQL(SELECT_ALL_CONFIG, ref row, ref col, ref llVM))
            {
                LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", this._cookie, SELECT_ALL_CONFIG, row, col, llVM);
                for (int i = 1; i <= row; i++)
                {
                    Configuration config = new Configuration();
                    string columnValue = GetFieldValue(llVM, 0);
                    if (!string.IsNullOrEmpty(columnValue))
                    {
                        config.Id = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 1);
                    if (null != columnValue)
                    {
                        config.Key = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 2);
                    if (null != columnValue)
                    {
                        config.Value = columnValue;
                    }
                    configs.Add(config);
                    NextRow(llVM);
                }
                FreeResultset(llVM);
            }
            return configs;
        }
        /// <summary>
        /// Get the configuration in the database by key
        /// </summary>
        /// <param name="key">specific key</param>
        /// <returns>configuration</returns>
        public Configuration GetConfigByKey(string key)
        {
            EnsureIsOpen();

            Configuration config = null;
            string value = string.Empty;

            // Select the row
            int row = 0, col = 0;
            long llVM = 0;

            // Key comparison uses the NOCASE column, and the unique index allows at most one row,
            // so at most one configuration can match. Null is returned when none does.
            string sql = string.Format(SELECT_ONE_CONFIG, EscapeSpecialString(key));
            if (QuerySQL(sql, ref row, ref col, ref llVM))
            {
                LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", this._cookie, sql, row, col, llVM);
                if (row >= 1)
                {
                    config = new Configuration();
                    string columnValue = GetFieldValue(llVM, 0);
                    if (null != columnValue)
                    {
                        config.Id = Convert.ToInt64(columnValue);
                    }
                    columnValue = GetFieldValue(llVM, 1);
                    if (null != columnValue)
                    {
                        config.Key = columnValue;
                    }
                    columnValue = GetFieldValue(llVM, 2);
                    if (null != columnValue)
                    {
                        config.Value = columnValue;
                    }
                }
                FreeResultset(llVM);
            }
            return config;
        }

        /// <summary>
        /// Remove the specific configuration
        /// </summary>
        /// <param name="key">key</param>
        private void RemoveConfig(string key)
        {
            EnsureIsOpen();

            var rowCount = 0L;
            // Deletes the matching key case-insensitively; a missing key is not an error, and
            // rowCount is what gets logged.
            string deleteSql = string.Format(REMOVE_ONE_CONFIG, EscapeSpecialString(key));
            if (ExecuteSQL(deleteSql, ref rowCount) == SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.InfoFormat("ExecuteSQL, _cookie={0}, SQL={1}, llVM={2}", this._cookie,
                    deleteSql, rowCount);
            }
        }
        /// <summary>
        /// Add a configuration
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public bool SetConfig(string key, string value)
        {
            // The old row is removed first because the unique index on Key would reject a second
            // insert for the same key; the two statements are not wrapped in a transaction.
            RemoveConfig(key);
            bool result = false;
            // Really shitty, but need to escape the single quotes
            key = EscapeSpecialString(key);
            value = EscapeSpecialString(value);
            string inertSql = string.Format(INSERT_ONE_CONFIG, key, value);

            var rowCount = 0L;
            if (ExecuteSQL(inertSql, ref rowCount) == SqliteError.SQLITE_OK)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            LogHelper.DefaultLogger.InfoFormat("ExecuteSQL, _cookie={0}, SQL={1}, llVM={2}, Result:{3}", this._cookie,
            inertSql, rowCount, result);
            return result;
        }

        /// <summary>
        /// Returns the first column of the first row as text, or an empty string when the query
        /// fails or returns no rows.
        /// </summary>
        private string GetValue(string sql)
        {
            string value = string.Empty;
            EnsureIsOpen();

            // Select the row
            int row = 0, col = 0;
            long llVM = 0;

            if (QuerySQL(sql, ref row, ref col, ref llVM))
            {
                LogHelper.DefaultLogger.InfoFormat("QuerySQL, _cookie={0}, SQL={1}, Row={2}, Column={3}, llVM={4}", this._cookie, sql, row, col, llVM);
                if (row >= 1)
                {
                    string columnValue = GetFieldValue(llVM, 0);
                    if (null != columnValue)
                    {
                        value = columnValue;
                    }
                }
                FreeResultset(llVM);
            }
            return value;
        }
        private string GetPragmaValue(string sql)
        {
            string value = string.Empty;
            EnsureIsOpen();

            return QueryPragma(sql);
        }

        #endregion

        /// <summary>
        /// delete old BACKUP DB FILE, replaced by new
        /// </summary>
        public void RebuildDatabase()
        {
            // The connection is closed before the file is deleted.
            this.Close();
            // Forcing a collection and waiting for finalizers lets any finalizer-held handles on
            // the file be released before File.Delete runs.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.Delete(_dbFilePath);
            // CopyOlderDatabase is not called here, so no older-major file is copied in; the
            // version read from the new file decides which setup steps run.
            this.UpgradeDatabase();
        }
    }
}
