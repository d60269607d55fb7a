/*
 * Base for the SQLite stores above. It wraps a native connection handle (_cookie, -1 when closed)
 * and provides execute, query, transaction and cursor helpers that all go through DBAccessNative.
 * Subclasses implement Open by setting _dbFilePath and calling OpenDatebase, then use ExecuteSQL
 * for statements and QuerySQL with IsEOF, GetFieldValue, NextRow and FreeResultset to walk
 * results. Failures come back as SqliteError codes read from the native last error rather than as
 * exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using BackItUp.NLogger;
using NorveTor.Native;

namespace NorveTor.Database
{
    public abstract class NativeDatabase : IDisposable
    {
        private const string TRANSACTION_BEGIN = " BEGIN;";
        private const string TRANSACTION_COMMIT = " COMMIT;";
        private const string TRANSACTION_ROLLBACK = " ROLLBACK;";
        private const string QUERY_MASTER_TABLE = "SELECT * FROM [sqlite_master] WHERE tbl_name = '{0}';";

        private const string PRAGMA_SYNCHRONOUS_OFF = "PRAGMA synchronous = OFF;";
        private const string PRAGMA_SYNCHRONOUS_NORMAL = "PRAGMA synchronous = NORMAL;";
        private const string PRAGMA_SYNCHRONOUS_FULL = "PRAGMA synchronous = FULL;";

        // DB File Path
        protected string _dbFilePath;
        private PragmaSynchronousMode _pragmaSyncMode;

        public abstract SqliteError Open();
        // Database handle returned by the sqlite3_open function
        protected int _cookie = -1;

        /// <summary>
        /// Must be set before Open, because OpenDatebase applies it right after connecting.
        /// </summary>
        public PragmaSynchronousMode PragmaSyncMode
        {
            get
            {
                return _pragmaSyncMode;
            }
            set
            {
                _pragmaSyncMode = value;
            }
        }

        public NativeDatabase()
        {
        }

        /// <summary>
        /// Calling the native function "DBAccessNative::NDBOpen" to open sqlite file,
        /// then set the "cookie" handle below.
        /// </summary>
        /// <returns>SQLITE_OK: successful; otherwise the sqlite error.</returns>
        protected SqliteError OpenDatebase()
        {
            // Any connection already held is closed first, so calling Open twice doesn't keep two
            // handles.
            Uninit();

            long lLatestRowID = 0;
            this._cookie = DBAccessNative.NDbOpen(_dbFilePath);
            LogHelper.DefaultLogger.InfoFormat("==>OpenDatebase, Path:{0}, _cookie={1}", _dbFilePath, _cookie);
            // A negative handle means the native open failed; _cookie stays negative, so IsOpen is
            // false.
            if (this._cookie < 0)
                return SqliteError.SQLITE_CANTOPEN;

            SqliteError errorCode = SqliteError.SQLITE_OK;
            string _sql = string.Empty;
            switch (_pragmaSyncMode)
            {
                case PragmaSynchronousMode.Off:
                    _sql = PRAGMA_SYNCHRONOUS_OFF;
                    break;
                case PragmaSynchronousMode.Normal:
                    _sql = PRAGMA_SYNCHRONOUS_NORMAL;
                    break;
                case PragmaSynchronousMode.Full:
                    _sql = PRAGMA_SYNCHRONOUS_FULL;
                    break;
            }
            if (DBAccessNative.NDbExcute(_cookie, _sql, ref lLatestRowID) != 0)
            {
                errorCode = this.LastError();
            }

            return errorCode;
        }

        public bool IsOpen
        {
            get
            {
                // Any non-negative handle counts as open; Uninit resets it to -1.
                return this._cookie >= 0;
            }
        }

        /// <summary>
        /// Virtual function, can be override in derive class.
        /// </summary>
        public virtual void Close()
        {
            Uninit();
        }

        protected string EscapeSpecialString(string rawString)
        {
            // Doubles single quotes for use inside '...' SQL literals, so a'b becomes a''b. Null
            // becomes an empty string, so a null value is stored as '' rather than NULL.
            if (rawString != null)
                return rawString.Replace("'", "''");
            return string.Empty;
        }

        protected SqliteError TransactionBegin()
        {
            // Transactions are plain BEGIN, COMMIT and ROLLBACK on the single connection, so only
            // one can be active at a time. With no connection, SQLITE_ERROR is returned.
            if (!this.IsOpen)
                return SqliteError.SQLITE_ERROR;

            long llLatestRowID = 0;
            return ExecuteSQL(TRANSACTION_BEGIN, ref llLatestRowID);
        }

        protected SqliteError TransactionCommit()
        {
            if (!this.IsOpen)
                return SqliteError.SQLITE_ERROR;

            long llLatestRowID = 0;
            return ExecuteSQL(TRANSACTION_COMMIT, ref llLatestRowID);
        }

        protected bool TransactionRollback()
        {
            if (!this.IsOpen)
                return false;

            long llLatestRowID = 0;
            // The rollback's own result is ignored; true only means a connection was open.
            ExecuteSQL(TRANSACTION_ROLLBACK, ref llLatestRowID);

            return true;
        }

        protected void Uninit()
        {
            if (this._cookie != -1)
            {
                LogHelper.DefaultLogger.InfoFormat("==>CloseDatabase, Path:{0}, _cookie={1}", _dbFilePath, this._cookie);
                DBAccessNative.NDbClose(this._cookie);
                this._cookie = -1;
            }
        }

        protected SqliteError ExecuteSQL(string szSQL, ref long pllLatestRowID)
        {
            SqliteError errorCode = SqliteError.SQLITE_OK;
            // Empty SQL or a closed connection fails with SQLITE_ERROR before any native call.
            // Otherwise a nonzero native result is turned into the native last error code and
            // logged with the statement.
            if (String.IsNullOrEmpty(szSQL) || (this._cookie < 0))
                return SqliteError.SQLITE_ERROR;
            
            if (DBAccessNative.NDbExcute(this._cookie, szSQL, ref pllLatestRowID) == 0)
            {
                errorCode = SqliteError.SQLITE_OK;
            }
            else
            {
                errorCode = this.LastError();
                LogHelper.DefaultLogger.InfoFormat("==>ExecuteSQL Failed, SQL:{0}, _cookie={1}, ErrorCode:{2}", szSQL, this._cookie, errorCode);
            }
            return errorCode;
        }

        protected bool QuerySQL(string szSQL, ref int plRow, ref int plColumn, ref long pllVM)
        {
            if (!this.IsOpen || String.IsNullOrEmpty(szSQL))
                return false;

            // pllVM receives the native cursor handle, which must later be released with
            // FreeResultset; plRow and plColumn receive the counts the native query reports.
            if (DBAccessNative.NDbQuery(this._cookie, szSQL, ref plRow, ref plColumn, ref pllVM) == 0)
            {
                return true;
            }

            return false;
        }

        protected string QueryPragma(string szSQL)
        {
            if (!this.IsOpen || String.IsNullOrEmpty(szSQL))
                return String.Empty;

            StringBuilder strValue = new StringBuilder(1024);
            if (DBAccessNative.NDbQueryPragma(this._cookie, szSQL, strValue, 1024) == 0)
            {
                return strValue.ToString();
            }

            return string.Empty;
        }

        protected void FreeResultset(long llVM)
        {
            // A zero handle or closed connection is ignored. The native free gets a reference to
            // this parameter copy, so callers zero their own handle variable afterwards.
            if (llVM == 0 || !this.IsOpen)
                return;

            DBAccessNative.NDbFree(this._cookie, ref llVM);
        }

        protected bool Reset(long llVM)
        {
            if (llVM == 0 || !this.IsOpen)
                return false;

            if (DBAccessNative.NDbReset(this._cookie, ref llVM) == 0)
            {
                return true;
            }

            return false;
        }

        protected bool IsEOF(long llVM)
        {
            // Returns false for a zero handle or closed connection, which is why GetNextFiles
            // tests the handle for 0 before looping on it.
            if (llVM == 0 || !this.IsOpen)
                return false;

            return DBAccessNative.NDbIsEOF(_cookie, ref llVM);
        }

        protected bool NextRow(long llVM)
        {
            if (llVM == 0 || !this.IsOpen)
                return false;

            // Exceptions from the native step are logged and reported as false rather than thrown.
            try
            {
                if (DBAccessNative.NDbNextRow(this._cookie, ref llVM) == 0)
                    return true;
            }
            catch (Exception ex)
            {
                LogHelper.DefaultLogger.Error("NextRow Error", ex);
            }

            return false;
        }

        protected string GetFieldValue(long llVM, int lField)
        {
            // Returns an empty string for a missing handle, but null when the native call returns
            // a null pointer, since Marshal.PtrToStringUni maps IntPtr.Zero to null. The text is
            // read as UTF-16.
            if (llVM == 0 || !this.IsOpen)
                return string.Empty;

            IntPtr pStr = DBAccessNative.NDbGetFieldValue(this._cookie, ref llVM, lField);

            return Marshal.PtrToStringUni(pStr);
        }

        protected bool IsTableExisted(string tableName)
        {
            if (!IsOpen || string.IsNullOrEmpty(tableName))
                return false;

            int lRow = 0, lColumn = 0;
            long lVM = 0;
            string sql = String.Format(QUERY_MASTER_TABLE, EscapeSpecialString(tableName));

            // A failed query counts as zero rows. Any cursor handle is freed before the result is
            // decided, and the table exists when sqlite_master has at least one row for that name.
            if (DBAccessNative.NDbQuery(_cookie, sql, ref lRow, ref lColumn, ref lVM) != 0)
                lRow = 0;

            if (lVM > 0)
                FreeResultset(lVM);

            if (lRow > 0)
                return true;

            return false;
        }

        protected SqliteError LastError()
        {
            // Reads the native library's last error without passing _cookie.
            return (SqliteError)DBAccessNative.NDbLastError();
        }

        #region IDispose
        public void Dispose()
        {
            // Dispose only closes the connection. It does not run a subclass's Close, so the
            // stores delete their database files only through Close.
            this.Uninit();
        }
        #endregion
    }
}
