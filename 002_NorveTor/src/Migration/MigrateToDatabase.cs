/*
 * Writes migrated file rows into one job's backup database. The first MigrateFile call opens
 * BackupDatabaseEx for the job and clears all of its rows. Later calls append to it, and
 * MigrateFileEnd disposes it, so any MigrateFile after that would open and clear the database
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BackItUp.NLogger;
using NorveTor.Database;

namespace NorveTor.Migration
{
    internal class MigrateToDatabase
    {
        protected string _jobID;
        protected BackupDatabaseEx _localDatabase = null;
        /// <summary>
        /// Counts every row passed in, even while the database is unavailable, and is logged at the
        /// end.
        /// </summary>
        private long _totalFiles;

        public MigrateToDatabase(string jobID)
        {
            _jobID = jobID;

        }

        //save into database
        public bool MigrateFile(List<NorveTor.Database.BackupDbFile> dbFiles)
        {
            if (null == _localDatabase)
            {
                // The count restarts each time the database is reopened.
                _totalFiles = 0;
                //open database only one time
                try
                {
                    _localDatabase = new BackupDatabaseEx(_jobID);
                    if(_localDatabase.Open() == NorveTor.Native.SqliteError.SQLITE_OK)
                    {
                        // Existing rows are cleared only when the open succeeds.
                        _localDatabase.CleanAll();
                    }
                    else
                    {
                        // When the open fails or throws, later batches are counted but not stored,
                        // and true is still returned.
                        _localDatabase = null;
                    }
                }
                catch (Exception)
                {
                    _localDatabase = null;
                }
            }
            
            _totalFiles += dbFiles.Count;
            LogHelper.DefaultLogger.DebugFormat("database.MigrateFile Start, {0}", dbFiles.Count);
            if (_localDatabase != null)
            {
                _localDatabase.InsertFiles(dbFiles);
            }
            LogHelper.DefaultLogger.Debug("database.MigrateFile End");
            return true;
        }

        public void MigrateFileEnd()
        {
            LogHelper.DefaultLogger.DebugFormat("MigrateFileEnd, TotalInsert {0}", _totalFiles);
            if(_localDatabase != null)
                _localDatabase.Dispose();
            _localDatabase = null;
        }
    }
}
