/*
 * Keeps a temporary SQLite table of indexed files and folders. Open deletes any existing file at
 * the path and creates the Files table, InsertFiles writes IndexingFile objects in one
 * transaction, and callers read them back either in batches (GetFilesStart, then GetNextFiles
 * while IsReadEnd is false) or all at once for one folder (GetFilesById). UpdateJsonData later
 * rewrites the CRC and Data columns by row id. Both read paths share one native result-set handle,
 * _llCurrentVM, so only one read can be in progress at a time and starting a new one frees the
 * old. Close frees that handle, closes the connection and deletes the database file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Indexing;
using NorveTor.Indexing.Internal;
using NorveTor.JsonModel;
using NorveTor.Native;
using Newtonsoft.Json;
using File = Alphaleonis.Win32.Filesystem.File;

namespace NorveTor.Database
{
    /// <summary>
    /// File store sqlite database
    /// </summary>
    class FileStoreDatabase : NativeDatabase
    {
        /// <summary>
        /// sql create file store table
        /// </summary>
        private static string[] CREATE_TABLE_SQL =
        {
            "BEGIN TRANSACTION;",
            "PRAGMA encoding = \"UTF-16\";",
            "PRAGMA temp_store = MEMORY;",
            @"CREATE TABLE Files (
               Id integer PRIMARY KEY AUTOINCREMENT,
               IsChanged integer NOT NULL default 0,
               FullName text NOT NULL COLLATE NOCASE,
	           Length int64 NOT NULL default 0,
	           Attributes integer NOT NULL default 0,
	           CreationTime int64 NOT NULL default 0,
	           ModificationTime int64 NOT NULL default 0,
               TargetID text,
               IsNew integer NOT NULL default 0,
               TransferDbId integer NOT NULL default 0,
               FolderId integer NOT NULL default 0,
               CRC integer NOT NULL default 0,
               Data text
              );",
            @"CREATE INDEX IX_Files_FullName ON Files (FullName);",
            @"CREATE INDEX IX_Files_FolderId ON Files (FolderId);",
            @"END TRANSACTION;"
        };

        /// <summary>
        /// sql insert a IndexingFile into file store
        /// </summary>
        private const string INSERT_SQL = @"INSERT INTO Files(IsChanged, FullName, Length, Attributes, CreationTime, ModificationTime, TargetID, IsNew, TransferDbId, FolderId, CRC, Data)
            VALUES({0}, '{1}', {2}, {3}, {4}, {5}, '{6}', {7}, {8}, {9}, {10}, '{11}');";

        /// <summary>
        /// sql retrieving all IndexingFile from the "file" store
        /// </summary>
        private const string SELECT_CHANGED_FILES_SQL = @"SELECT [Id], [FullName], [Length], [Attributes], [CreationTime], [ModificationTime], [TargetID], [IsNew], [IsChanged], [TransferDbId], [FolderId], [CRC], [Data] FROM [Files] WHERE IsChanged == 1 AND Attributes == 32;";
        /// <summary>
        /// Only rows stored with Attributes 32 (Archive) are returned, so directory rows, stored as
        /// 16 by InsertOneFile, are left out. The column order here is the field index order that
        /// GetNextFiles reads, 0 for Id through 12 for Data.
        /// </summary>
        private const string SELECT_ALL_INDEXING_FILES_SQL = @"SELECT [Id], [FullName], [Length], [Attributes], [CreationTime], [ModificationTime], [TargetID], [IsNew], [IsChanged], [TransferDbId], [FolderId], [CRC], [Data] FROM [Files] WHERE Attributes == 32;";
        /// <summary>
        /// This query has no Attributes filter, so directories in the folder are returned along
        /// with files. The folder id is a number, formatted straight into the SQL text.
        /// </summary>
        private const string SELECT_INDEXING_FILES_BY_FOLDERID_SQL = @"SELECT [Id], [FullName], [Length], [Attributes], [CreationTime], [ModificationTime], [TargetID], [IsNew], [IsChanged], [TransferDbId], [FolderId], [CRC], [Data] FROM [Files] WHERE FolderId == {0};";

        /// <summary>
        /// update a IndexingFile from the "file" store
        /// </summary>
        private const string UPDATE_FILE_BY_ID_SQL = @"UPDATE Files SET CRC={0}, Data='{1}' WHERE Id={2}";

        /// <summary>
        /// Native result-set handle of the read in progress; 0 means no read is active.
        /// GetFilesStart and GetFilesById set it, GetNextFiles walks it and frees it at the end,
        /// and Close frees any leftover handle.
        /// </summary>
        private long _llCurrentVM = 0;
        private bool _isForJsonSerial = false;
        /// <summary>
        /// Starts true because no read has been started yet.
        /// </summary>
        private bool _isReadEnd = true;
        
        public bool IsForJsonSerial
        {
            get
            {
                return _isForJsonSerial;
            }
            set
            {
                _isForJsonSerial = value;
            }
        }
        /// <summary>
        /// Open the SQLITE file.If the file is exist, delete it.
        /// </summary>
        /// <returns></returns>
        public override SqliteError Open()
        {
            var errorCode = SqliteError.SQLITE_OK;
            string dbFilePath = _dbFilePath;
            // A leftover file from an earlier run is removed so the table creation below starts on
            // an empty database. If it can't be deleted (for example while still locked), the
            // current tick count is appended to the path and a new file is used instead, e.g.
            // store.db becomes store.db followed by the tick digits.
            if (File.Exists(dbFilePath))
            {
                try
                {
                    File.Delete(dbFilePath);
                }
                catch (Exception ex)
                {
                    LogHelper.IndexLogger.Error("File.Delete Failed", ex);
                    dbFilePath += DateTime.Now.Ticks.ToString();
                    LogHelper.IndexLogger.DebugFormat("New Path:{0}", dbFilePath);
                }
            }

            // The possibly changed path is stored so that OpenDatebase and Close act on the file
            // that was actually created.
            this._dbFilePath = dbFilePath;
            errorCode = this.OpenDatebase();
            if (errorCode == SqliteError.SQLITE_OK)
            {
                foreach (string createTableSQL in CREATE_TABLE_SQL)
                {
                    long lLatestRowID = 0;
                    errorCode = ExecuteSQL(createTableSQL, ref lLatestRowID);
                    if (errorCode != SqliteError.SQLITE_OK)
                        break;
                }
            }
            
            return errorCode;
        }

        /// <summary>
        /// FileStoreDatabase constructor function
        /// </summary>
        /// <param name="dbPath">file store sqlite file path</param>
        public FileStoreDatabase(string dbPath)
        {
            _dbFilePath = dbPath;
        }

        /// <summary>
        /// Close sqlite's handle, and delete the sqlite file.
        /// </summary>
        public override void Close()
        {
            // The pending result set must be freed before base.Close, because FreeResultset does
            // nothing once the connection is closed.
            if (_llCurrentVM != 0)
            {
                FreeResultset(_llCurrentVM);
                _llCurrentVM = 0;
            }
            base.Close();

            // The database is scratch storage: its file is removed on every Close, and a failed
            // delete is only logged.
            if (File.Exists(_dbFilePath))
            {
                try
                {
                    File.Delete(_dbFilePath);
                }
                catch (Exception ex)
                {
                    LogHelper.IndexLogger.Error("File.Delete Failed", ex);
                }
            }
        }

        /// <summary>
        /// Insert one IndexingFile obj to filestore sqlite
        /// </summary>
        /// <param name="idxFile"></param>
        /// <returns>if execute successfully, return SQLITE_OK, else the last sqlite error</returns>
        private SqliteError InsertOneFile(IndexingFile idxFile)
        {
            var errorCode = SqliteError.SQLITE_OK;

            // Null entries and entries without a path are skipped and still report SQLITE_OK, so
            // they never abort the InsertFiles transaction.
            if (idxFile == null)
                return errorCode;

            if (string.IsNullOrEmpty(idxFile.FullName))
            {
                LogHelper.IndexLogger.Info("InsertOneFile, This is's path is null or empty");
                return errorCode;
            }

            long llLatestRowID = 0;
            // Values are formatted into the SQL text as quoted literals, so single quotes are
            // doubled here; a null TargetID becomes an empty string.
            string strFileNameRaw = EscapeSpecialString(idxFile.FullName);
            string strTargetID = EscapeSpecialString(idxFile.TargetID);
            // directory or file
            FileAttributes atts = (idxFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory ? FileAttributes.Directory : FileAttributes.Archive;
            
            // Attributes are reduced to one of two values: Directory (16) when that flag is set,
            // otherwise Archive (32). For example, ReadOnly|Archive (33) is stored as 32 and
            // Directory|Hidden (18) as 16. Times are stored as raw Ticks and booleans as 1 or 0.
            string strSQL = string.Format(INSERT_SQL, idxFile.IsChanged ? 1 : 0,
                strFileNameRaw, idxFile.Length, (int) atts, idxFile.CreationTime.Ticks,
                idxFile.ModificationTime.Ticks, strTargetID, idxFile.IsNewAdd ? 1 : 0, idxFile.TransferDbId, idxFile.FolderDbId,
                idxFile.CRC, EscapeSpecialString(idxFile.JsonData));
            if (ExecuteSQL(strSQL, ref llLatestRowID) != SqliteError.SQLITE_OK)
            {
                // LastError reads the native last error, which the failing statement has just set.
                errorCode = this.LastError();
                LogHelper.DefaultLogger.ErrorFormat("InsertOneFile ExecuteSQL Failed:{0}", strFileNameRaw);
            }

            return errorCode;
        }

        /// <summary>
        /// Insert all IndexingFile objects to filestore sqlite
        /// </summary>
        /// <param name="fileList">files to insert</param>
        /// <returns>if the db has not been opened, return SQLITE_IOERR, else the result of the insert transaction</returns>
        public SqliteError InsertFiles(IList<IndexingFile> fileList)
        {
            SqliteError errorCode = Native.SqliteError.SQLITE_OK;

            // Returns SQLITE_IOERR without touching the database when no connection is open.
            if (!this.IsOpen)
            {
                errorCode = Native.SqliteError.SQLITE_IOERR;
                return errorCode;
            }

            // All inserts share one transaction. The first failing insert stops the loop and rolls
            // back every row of this call, and a failed commit is rolled back as well. The
            // returned code is the first error met, or the error from TransactionBegin itself.
            errorCode = this.TransactionBegin();
            if (errorCode == Native.SqliteError.SQLITE_OK)
            {
                foreach (IndexingFile idxFile in fileList)
                {
                    errorCode = InsertOneFile(idxFile);
                    if (errorCode != Native.SqliteError.SQLITE_OK)
                        break;
                }
                if (errorCode == Native.SqliteError.SQLITE_OK)
                {
                    errorCode = this.TransactionCommit();
                    if (errorCode != Native.SqliteError.SQLITE_OK)
                        this.TransactionRollback();
                }
                else
                {
                    this.TransactionRollback();
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Start a enumerator transaction. The transaction should be Close or Dispose.
        /// </summary>
        /// <returns>false:failed, true:success</returns>
        public bool GetFilesStart(bool onlyChangedFiles)
        {
            // IsReadEnd is cleared up front and set back only if the query fails, so callers can
            // loop on GetNextFiles while it is false.
            this.IsReadEnd = false;

            // A previous, unfinished batch read is abandoned here because only one result-set
            // handle is kept.
            if (_llCurrentVM != 0)
            {
                FreeResultset(_llCurrentVM);
                _llCurrentVM = 0;
            }

            bool isSuc = false;
            int lRow = 0, lColumn = 0;
            // onlyChangedFiles picks the IsChanged = 1 query. Either query returns only Archive
            // (file) rows.
            string sql = SELECT_CHANGED_FILES_SQL;
            if (!onlyChangedFiles)
                sql = SELECT_ALL_INDEXING_FILES_SQL;

            // QuerySQL fills _llCurrentVM with the native result handle; lRow and lColumn are only
            // logged.
            if (!QuerySQL(sql, ref lRow, ref lColumn, ref _llCurrentVM))
            {
                this.IsReadEnd = true;
                isSuc = false;
            }
            else
            {
                isSuc = true;
            }
            LogHelper.DefaultLogger.ErrorFormat("GetFilesStart lRow:{0}, lColumn:{1}, _llCurrentVM:{2}, isSuc:{3}",
                                   lRow, lColumn, _llCurrentVM, isSuc);
            return isSuc;
        }

        /// <summary>
        /// If the read pointer move at the end of qurey result, this value will be true, else false.
        /// </summary>
        public bool IsReadEnd
        {
            get
            {
                return _isReadEnd;
            }
            set
            {
                _isReadEnd = value;
            }
        }

        /// <summary>
        /// Get the next IndexingFile object at the current read pointer, and the pointer go to the next row.
        /// </summary>
        /// <returns></returns>
        public IList<IndexingFile> GetNextFiles(int count)
        {
            IList<IndexingFile> files = null;
            // With no active result set (never started, already drained, or a failed query) this
            // returns null rather than an empty list and marks the read as ended.
            if (this._llCurrentVM == 0)
            {
                this.IsReadEnd = true;
                return files;
            }

            // A count of 0 means no limit: GetNextFiles(0) reads every remaining row, while
            // GetNextFiles(500) returns at most 500 and leaves the handle open for the next call.
            int getCount = count;
            if (getCount == 0)
                getCount = int.MaxValue;

            files = new List<IndexingFile>();

            // Each iteration converts one row and advances the cursor. Skipped rows also advance
            // it, and because they are never added, a row with an empty path doesn't count toward
            // the limit.
            while (!base.IsEOF(this._llCurrentVM) && (files.Count < getCount))
            {
                long dbId = 0;
                string fileName = string.Empty;
                string targetId = string.Empty;
                bool newAdd = false;
                bool isChanged = false;
                long length = 0;
                long transferDbId = 0;
                long folderId = 0;
                uint crc = 0;
                string jsonData = null;
                FileAttributes atts = FileAttributes.Archive;
                DateTime creationTime = DateTime.MinValue;
                DateTime lastWriteTime = DateTime.MinValue;


                // Each column keeps the default set above when its field comes back as a null
                // string. Indices 0 to 12 follow the column order of the SELECT statements.
                string strDbID = base.GetFieldValue(this._llCurrentVM, 0);
                if (strDbID != null)
                    dbId = Convert.ToInt64(strDbID);

                string strFileName = base.GetFieldValue(this._llCurrentVM, 1);
                if (string.IsNullOrEmpty(strFileName))
                {
                    LogHelper.IndexLogger.Info("GetNextFiles, This is's path is null or empty");
                    base.NextRow(this._llCurrentVM);
                    continue;
                }
                fileName = strFileName;

                string strLength = base.GetFieldValue(this._llCurrentVM, 2);
                if (strLength != null)
                    length = Convert.ToInt64(strLength);
                
                string strAtt = base.GetFieldValue(this._llCurrentVM, 3);
                if (strAtt != null)
                    atts = (FileAttributes)Convert.ToInt32(strAtt);

                string strCreTime = base.GetFieldValue(this._llCurrentVM, 4);
                // Ticks are read back with DateTimeKind.Utc, whatever kind the stored DateTime
                // had.
                if (strCreTime != null)
                    creationTime = new DateTime(Convert.ToInt64(strCreTime), DateTimeKind.Utc);

                string strModTime = base.GetFieldValue(this._llCurrentVM, 5);
                if (strModTime != null)
                    lastWriteTime = new DateTime(Convert.ToInt64(strModTime), DateTimeKind.Utc);

                string strTargetID = base.GetFieldValue(this._llCurrentVM, 6);
                if (strTargetID != null)
                    targetId = strTargetID;

                string strNewAdd = base.GetFieldValue(this._llCurrentVM, 7);
                if (strNewAdd != null)
                    newAdd = Convert.ToInt32(strNewAdd) != 0;

                string strChanged = base.GetFieldValue(this._llCurrentVM, 8);
                if (strChanged != null)
                    isChanged = Convert.ToInt32(strChanged) != 0;

                string strTransferDbId = base.GetFieldValue(this._llCurrentVM, 9);
                if (strTransferDbId != null)
                    transferDbId = Convert.ToInt64(strTransferDbId);

                string strFolderDbId = base.GetFieldValue(this._llCurrentVM, 10);
                if (strFolderDbId != null)
                    folderId = Convert.ToInt64(strFolderDbId);

                string strCRC = base.GetFieldValue(this._llCurrentVM, 11);
                if (strCRC != null)
                    crc = Convert.ToUInt32(strCRC);

                string strJson = base.GetFieldValue(this._llCurrentVM, 12);
                if (strJson != null)
                    jsonData = strJson;

                // Rows are rebuilt as JobIndexingFile. The constructor gets the basic file facts,
                // and the stored bookkeeping columns are then assigned onto the new object.
                IndexingFile idxFile = new JobIndexingFile(fileName, atts, length, creationTime, lastWriteTime);
                idxFile.dbId = dbId;
                idxFile.TargetID = targetId;
                idxFile.IsNewAdd = newAdd;
                idxFile.IsChanged = isChanged;
                idxFile.TransferDbId = transferDbId;
                idxFile.CRC = crc;
                idxFile.FolderDbId = folderId;
                idxFile.JsonData = jsonData;
                
                files.Add(idxFile);
                base.NextRow(this._llCurrentVM);
            }

            // Once the cursor reaches the end, the handle is freed and zeroed, so later calls
            // return null and a new GetFilesStart is needed. If rows remain, the handle stays open
            // for the next batch.
            if (this.IsEOF(this._llCurrentVM))
            {
                this.IsReadEnd = true;
                FreeResultset(_llCurrentVM);
                _llCurrentVM = 0;
            }

            return files;
        }

        /// <summary>
        /// Rewrites CRC and Data of the row with the given id. Data is the JSON serialization of
        /// jsFile.Data, with quotes doubled for the SQL literal. An id with no matching row changes
        /// nothing.
        /// </summary>
        private SqliteError UpdateOneJsonData(long id, SimpleTransferFile jsFile)
        {
            var errorCode = SqliteError.SQLITE_OK;

            long llLatestRowID = 0;
            string jsonStringData = JsonConvert.SerializeObject(jsFile.Data);

            string sql = string.Format(UPDATE_FILE_BY_ID_SQL, jsFile.CRC, EscapeSpecialString(jsonStringData), id);

            if (ExecuteSQL(sql, ref llLatestRowID) != SqliteError.SQLITE_OK)
            {
                errorCode = this.LastError();
                LogHelper.DefaultLogger.ErrorFormat("AddOneTransferFile ExecuteSQL Failed:{0}", id);
            }

            return errorCode;
        }

        /// <summary>
        /// Applies every entry (key = Files row id) in one transaction, stopping and rolling back
        /// at the first failed update. When the database isn't open, it returns SQLITE_OK without
        /// writing anything, unlike InsertFiles.
        /// </summary>
        public SqliteError UpdateJsonData(Dictionary<long, SimpleTransferFile> dicTransferInfos)
        {
            var errorCode = SqliteError.SQLITE_OK;

            if (!this.IsOpen)
                return errorCode;

            if (TransactionBegin() == SqliteError.SQLITE_OK)
            {
                foreach (var pair in dicTransferInfos)
                {
                    errorCode = UpdateOneJsonData(pair.Key, pair.Value);
                    if (errorCode != SqliteError.SQLITE_OK)
                        break;
                }
                if (errorCode == SqliteError.SQLITE_OK)
                {
                    errorCode = TransactionCommit();
                    if (errorCode != SqliteError.SQLITE_OK)
                        TransactionRollback();
                }
                else
                {
                    TransactionRollback();
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Returns every row for one FolderId, directories included, by draining the query with
        /// GetNextFiles(0). A null result means the query itself failed.
        /// </summary>
        public IList<IndexingFile> GetFilesById(long folderId)
        {
            IList<IndexingFile> files = null;
            // This reuses the shared _llCurrentVM handle, and GetNextFiles(0) reads to the end and
            // frees it. Any batch read still in progress is released first.
            this.IsReadEnd = false;

            if (_llCurrentVM != 0)
            {
                FreeResultset(_llCurrentVM);
                _llCurrentVM = 0;
            }

            int lRow = 0, lColumn = 0;
            string sql = string.Format(SELECT_INDEXING_FILES_BY_FOLDERID_SQL, folderId);
            if (QuerySQL(sql, ref lRow, ref lColumn, ref _llCurrentVM))
            {
                files = GetNextFiles(0);
            }
            
            return files;
        }
    }
}
