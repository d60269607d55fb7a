/*
 * Keeps a temporary SQLite table that maps a path to a CRC and a JSON array of Data entries. Open
 * deletes any old file at the path and creates the JsonFile table. AddFiles bulk-inserts entries
 * in one transaction, GetFile looks a path up again, and Close closes the connection and deletes
 * the file.
 */
using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.JsonModel;
using NorveTor.Native;
using Newtonsoft.Json;

namespace NorveTor.Database
{
    /// <summary>
    /// json file store sqlite database
    /// </summary>
    class JsonFileDatabase : NativeDatabase
    {
        /// <summary>
        /// sql create json file store table
        /// </summary>
        private static string[] CREATE_TABLE_SQL =
        {
            "BEGIN TRANSACTION;",
            "PRAGMA encoding = \"UTF-16\";",
            "PRAGMA temp_store = MEMORY;",
            @"CREATE TABLE JsonFile (
                Id integer PRIMARY KEY AUTOINCREMENT,
                Path text NOT NULL,
                CRC integer NOT NULL default 0,
                Data text
            );",
            @"CREATE INDEX IX_JsonFile_Path ON JsonFile (Path);",
            @"END TRANSACTION;"
        };

        //sql insert a json file entry into json file store
        private const string INSERT_FILE_SQL = @"INSERT INTO JsonFile (Path, CRC, Data)  
                                          VALUES ('{0}', {1}, '{2}')";

        /// <summary>
        /// Path uses the default binary comparison, unlike the NOCASE Files.FullName, so a lookup
        /// finds a row only when the path is passed in exactly the form it was inserted.
        /// </summary>
        private const string SELECT_FILE_BY_FILE_PATH_SQL = @"SELECT CRC, Data FROM JsonFile WHERE Path='{0}';";

        /// <summary>
        /// Open the SQLITE file.If the file is exist, delete it.
        /// </summary>
        /// <returns></returns>
        public override SqliteError Open()
        {
            var errorCode = SqliteError.SQLITE_OK;
            string dbFilePath = _dbFilePath;
            // Same recreate-on-open rule as the file store: a stale file is deleted, or a
            // tick-suffixed path is used when deletion fails.
            if (File.Exists(dbFilePath))
            {
                try
                {
                    File.Delete(dbFilePath);
                }
                catch (Exception ex)
                {
                    LogHelper.DefaultLogger.Error("File.Delete Failed", ex);
                    dbFilePath += DateTime.Now.Ticks.ToString();
                    LogHelper.DefaultLogger.DebugFormat("New Path:{0}", dbFilePath);
                }
            }

            this._dbFilePath = dbFilePath;
            errorCode = this.OpenDatebase();
            if (errorCode == SqliteError.SQLITE_OK)
            {
                // Creation statements stop at the first failure, and that failure's code is
                // returned.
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
        /// JsonFileDatabase constructor function
        /// </summary>
        /// <param name="dbPath">json file store sqlite file path</param>
        public JsonFileDatabase(string dbPath)
        {
            _dbFilePath = dbPath;
        }

        /// <summary>
        /// Close sqlite's handle, and delete the sqlite file.
        /// </summary>
        public override void Close()
        {
            // The file is deleted only after the connection is closed; a failed delete is only
            // logged.
            base.Close();

            if (File.Exists(_dbFilePath))
            {
                try
                {
                    File.Delete(_dbFilePath);
                }
                catch (Exception ex)
                {
                    LogHelper.DefaultLogger.Error("File.Delete Failed", ex);
                }
            }
        }

        /// <summary>
        /// Returns null when the query fails or matches no row; otherwise the result is built from
        /// the first row only. An empty CRC leaves 0, and Data is deserialized only when the text
        /// starts with '[' and ends with ']', so any other text leaves Data unset. The result set
        /// is freed whenever the query succeeded.
        /// </summary>
        public SimpleTransferFile GetFile(string filePathLwr)
        {
            SimpleTransferFile sFile = null;
            int lRow = 0, lColumn = 0;
            long lVM = 0;
            string sql = string.Format(SELECT_FILE_BY_FILE_PATH_SQL, EscapeSpecialString(filePathLwr));

            if (QuerySQL(sql, ref lRow, ref lColumn, ref lVM))
            {
                if (lRow > 0)
                {
                    sFile = new SimpleTransferFile();

                    String strValue = base.GetFieldValue(lVM, 0);
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        sFile.CRC = Convert.ToUInt32(strValue);
                    }
                    strValue = base.GetFieldValue(lVM, 1);
                    if (!string.IsNullOrEmpty(strValue) && strValue.StartsWith("[") && strValue.EndsWith("]"))
                    {
                        sFile.Data = JsonConvert.DeserializeObject<List<Data>>(strValue);
                    }
                }
                base.FreeResultset(lVM);
            }
            return sFile;
        }

        /// <summary>
        /// Insert all json file entries to the json file store sqlite
        /// </summary>
        /// <param name="dicFiles">entries keyed by lower-case path</param>
        /// <returns>the result of the insert transaction</returns>
        public SqliteError AddFiles(Dictionary<string, JsonFileInfo> dicFiles)
        {
            SqliteError errorCode = SqliteError.SQLITE_OK;

            // The inserts run in one transaction and are committed together. The returned code
            // comes only from TransactionBegin or TransactionCommit, because AddOneFile reports
            // its own failures through the log, and a failed commit is rolled back.
            errorCode = TransactionBegin();
            if (errorCode == SqliteError.SQLITE_OK)
            {
                foreach (var pair in dicFiles)
                {
                    AddOneFile(pair.Key, pair.Value);
                }

                errorCode = TransactionCommit();
                if (errorCode != SqliteError.SQLITE_OK)
                    TransactionRollback();
            }

            return errorCode;
        }

        /// <summary>
        /// Insert one json file entry to the json file store sqlite
        /// </summary>
        /// <param name="pathLwr"></param>
        /// <param name="jsFile"></param>
        /// <returns>the latest inserted row id</returns>
        public long AddOneFile(string pathLwr, JsonFileInfo jsFile)
        {
            // Serializes jsFile.Data to JSON and stores it with the CRC and escaped path. The
            // return value is the row id the native execute writes back into llLatestRowID.
            long llLatestRowID = 0;
            string strFileNameRaw = EscapeSpecialString(pathLwr);
            string strData = JsonConvert.SerializeObject(jsFile.Data);
            string strSQL = string.Format(INSERT_FILE_SQL, strFileNameRaw, jsFile.CRC, EscapeSpecialString(strData));

            if (ExecuteSQL(strSQL, ref llLatestRowID) != SqliteError.SQLITE_OK)
            {
                LogHelper.DefaultLogger.ErrorFormat("AddFile ExecuteSQL Failed:{0}", strFileNameRaw);
            }

            return llLatestRowID;
        }
    }
}
