using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Resources;
using System.Diagnostics;
using System.Data.SQLite;
using System.Data.Entity;

using Alphaleonis.Win32.Filesystem;

using NorveTor;
using BackItUp.NLogger;
using Utilities.Common;

namespace NorveTor.Database
{
    public class BackupDatabase
    {
        /// <summary>
        /// Registered schema steps. Each entry runs its script and then its action when the store's
        /// version is below the entry's Version. Adding an entry with a higher major version also
        /// changes the data store file name.
        /// </summary>
        private static readonly List<DatabaseVersion> databaseVersions = new List<DatabaseVersion>
        {
            new DatabaseVersion {
                // Read through Application.GetResourceStream in GetSqlScriptFromResources; an
                // unresolved resource yields an empty script.
                SetupScriptUri = new Uri("pack://application:,,,/NorveTor;component/Database/Scripts/DBScheme1.sql"),
                CustomSetupAction = SampleCustomSetupAction,
                Version = new Version(1, 0)
            }
        };

        /// <summary>
        /// The file path is quoted inside data source. DateTime values are stored as ticks, and at
        /// most three pooled connections are kept per connection string.
        /// </summary>
        private const string ConnectionStringTemplate =
            "data source=\"{0}\";Version=3;DateTimeFormat=Ticks;Pooling=True;Max Pool Size=3;";
        private string fileNamePrefix;
        private string dataStoreFilePath;

        public static Version RequiredDataStoreSchemeVersion
        {
            // Highest Version in the list (1.0 with the single entry above); First throws if the
            // list is empty.
            get { return (from v in databaseVersions orderby v.Version descending select v).First().Version; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fileNamePrefix">Prefix of data store filename.</param>
        public BackupDatabase(string fileNamePrefix)
        {
            this.fileNamePrefix = fileNamePrefix;
            // For example, prefix "Backup" with required version 1.0 gives
            // DatabaseFolder\Backup.1.db.
            this.dataStoreFilePath = BuildDatabaseFilePath(fileNamePrefix, RequiredDataStoreSchemeVersion.Major);
            // The copy must happen before the upgrade so an older store is upgraded in place
            // instead of an empty file being created.
            CopyOlderDatabase(fileNamePrefix, this.dataStoreFilePath);
            UpgradeDatabase();
        }

        /// <summary>
        /// Returns a new database context.
        /// </summary>
        public BackupDatabaseContext Context
        {
            get
            {
                // Each read builds a new connection and context. The context is constructed to own
                // the connection, so disposing the context releases it.
                return new BackupDatabaseContext(new SQLiteConnection(string.Format(ConnectionStringTemplate, dataStoreFilePath)));
            }
        }

        /// <summary>
        /// Rebuild the data store.
        /// </summary>
        public void RebuildDatabase()
        {

            // Forces unreachable objects to be finalized so handles they still hold on the file
            // can be released before the delete.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            File.Delete(dataStoreFilePath);
            // The recreated file reports version 0, so every registered step runs again.
            UpgradeDatabase();
        }

        public string DataStoreFilePath
        {
            get { return dataStoreFilePath; }
        }

        /// <summary>
        /// Sample implementation of a custom setup action - used by database update
        /// </summary>
        private static void SampleCustomSetupAction(Version version)
        {
        }

        private static string BuildDatabaseFilePath(string fileNamePrefix, int version)
        {
            return Path.Combine(FolderDefine.DatabaseFolder, fileNamePrefix + "." + version.ToString() + ".db");
        }

        private static void CopyOlderDatabase(string fileNamePrefix, string dataStoreFilePath)
        {
            if (!File.Exists(dataStoreFilePath))
            {
                // Searches downward from major-1 to 1 and copies the first file found, which is
                // the newest older store. When the required major is 3 it checks ".2.db" and then
                // ".1.db"; when it is 1 the loop never runs.
                for (int version = RequiredDataStoreSchemeVersion.Major - 1; version > 0; --version)
                {
                    string olderDbPath = BuildDatabaseFilePath(fileNamePrefix, version);
                    if (File.Exists(olderDbPath))
                    {
                        File.Copy(olderDbPath, dataStoreFilePath);
                        break;
                    }
                }
            }
        }

        private static string BuildConnectionString(string filePath)
        {
            // SQLite creates the file on open but not its folder, so the folder is created here
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            return string.Format(CultureInfo.InvariantCulture, ConnectionStringTemplate, filePath);
        }

        /// <summary>
        /// Get the current data store scheme version.
        /// </summary>
        private static Version GetCurrentDataStoreSchemeVersion(SQLiteConnection storeConnection)
        {
            // The connection is left open for the caller, whose using block closes it.
            if (storeConnection.State != System.Data.ConnectionState.Open) storeConnection.Open();
            using (SQLiteCommand command = new SQLiteCommand(storeConnection))
            {
                Version version = new Version();
                // first use pragma to get broad DB version
                // since if it is 0, it indicates that
                // DB is not initialized yet.
                command.CommandText = "PRAGMA user_version;";
                using (SQLiteDataReader pragmaReader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (pragmaReader.HasRows)
                    {
                        pragmaReader.Read();
                        version = new Version((int)(long)pragmaReader[0], 0);
                    }
                }

                // A new empty file reports 0, and returning 0.0 makes UpgradeDatabase apply every
                // registered step.
                if (version.Major == 0)
                {
                    return version;
                }

                // the pragma exists, so this is not a new DB, proceed
                // further
                command.CommandText = "SELECT value FROM Configurations WHERE key=@key";
                // The parameter name "key" binds to @key in the query above.
                command.Parameters.Add(new SQLiteParameter("key", Configuration.DatabaseVersionKey));

                using (SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    Version configVersion;
                    if (reader.HasRows && reader.Read() && Version.TryParse(reader[0] as string, out configVersion))
                    {
                        // assert the pragma 'user_version' equals
                        // configVersion.Major on all code paths or there
                        // is a programming error
                        Trace.Assert(version.Major == configVersion.Major, "Mismatch between extended version information and user_version pragma found.");
                        version = configVersion;
                    }
                }

                return version;
            }
        }

        private static string GetSqlScriptFromResources(Uri resourceUri)
        {
            StreamResourceInfo sqlStream = Application.GetResourceStream(resourceUri);
            if (sqlStream == null) return string.Empty;

            using (System.IO.StreamReader sqlReader = new System.IO.StreamReader(sqlStream.Stream))
            {
                return sqlReader.ReadToEnd();
            }
        }

        private void UpgradeDatabase()
        {
            using (SQLiteConnection storeConnection = new SQLiteConnection(BuildConnectionString(dataStoreFilePath)))
            {
                Version dataStoreSchemeVersion = GetCurrentDataStoreSchemeVersion(storeConnection);

                // Only steps newer than the store run, in ascending order, so a store at 1.0 skips
                // the 1.0 entry.
                foreach (DatabaseVersion v in (from v in databaseVersions where dataStoreSchemeVersion < v.Version orderby v.Version select v))
                {
                    if (v.SetupScriptUri != null)
                    {
                        if (storeConnection.State != System.Data.ConnectionState.Open) storeConnection.Open();
                        using (SQLiteCommand command = new SQLiteCommand(storeConnection))
                        {
                            command.CommandText = GetSqlScriptFromResources(v.SetupScriptUri);
                            // The whole script is sent as a single command; it has to set
                            // user_version and the Configurations version row, or the check below
                            // fails.
                            command.ExecuteNonQuery();
                        }
                    }
                    if (v.CustomSetupAction != null)
                    {
                        v.CustomSetupAction(v.Version);
                    }
                }
                Version requiredVersion = RequiredDataStoreSchemeVersion;
                Version dbVersion = GetCurrentDataStoreSchemeVersion(storeConnection);
                // With a required version of 1.0, a store at 1.2 passes. A store at 2.0 fails on
                // major, and one still at 0.0 fails as older.
                if (requiredVersion.Major != dbVersion.Major || requiredVersion > dbVersion)
                {
                    throw new InvalidDatabaseException(string.Format(CultureInfo.InvariantCulture,
                        "Incompatible database version found in \"{0}\".\nExpected version: {1}\nFound version: {2}",
                        dataStoreFilePath, requiredVersion, dbVersion));
                }
            }
        }

        /// <summary>
        /// Empties the BackupDbFiles table. Any exception, including a missing table or a failed
        /// open, is logged and returns false.
        /// </summary>
        public bool CleanDatabaseRecords()
        {
            bool bCleaned = false;
            try
            {
                using (SQLiteConnection storeConnection = new SQLiteConnection(BuildConnectionString(dataStoreFilePath)))
                {
                    if (storeConnection.State != System.Data.ConnectionState.Open) storeConnection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(storeConnection))
                    {
                        command.CommandText = "DELETE FROM BackupDbFiles";
                        command.ExecuteNonQuery();
                    }
                }
                bCleaned = true;
            }
            catch(Exception ex)
            {
                LogHelper.DefaultLogger.Error("CleanDatabaseRecords", ex);
            }

            return bCleaned;
        }

        /// <summary>
        /// One schema step. Either member may be null, in which case that part is skipped.
        /// </summary>
        private struct DatabaseVersion
        {
            public Uri SetupScriptUri;
            public Action<Version> CustomSetupAction;
            public Version Version;
        }
    }

    /// <summary>
    /// Thrown by UpgradeDatabase when the store's version after upgrading does not fit the required
    /// version.
    /// </summary>
    public class InvalidDatabaseException : ApplicationException
    {
        public InvalidDatabaseException(string msg)
            : base(msg)
        {
        }
    }
}
