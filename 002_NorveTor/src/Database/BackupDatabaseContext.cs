using System.Data.Common;
using System.Data.Entity;

namespace NorveTor.Database
{
    /// <summary>
    /// Backup database
    /// </summary>
    public class BackupDatabaseContext : DbContext
    {
        /// <summary>
        /// Passing true means the context owns the connection and disposes it with itself.
        /// </summary>
        public BackupDatabaseContext(DbConnection connection)
            : base(connection, true)
        {

        }

        /// <summary>
        /// backup file table
        /// </summary>
        public DbSet<BackupDbFile> Files { get; set; }

        /// <summary>
        /// backup configuration table
        /// </summary>
        public DbSet<Configuration> Configurations { get; set; }
    }

    /// <summary>
    /// backup file
    /// </summary>
    public class BackupDbFile
    {
        /// <summary>
        /// Unique per-record Id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// local file path
        /// </summary>
        public string LocalFilePath { get; set; }

        /// <summary>
        /// local file size
        /// </summary>
        public long LocalFileSize { get; set; }

        /// <summary>
        /// backed up file key
        /// </summary>
        public string BackedupFileId { get; set; }

        /// <summary>
        /// media type
        /// </summary>
        public Models.MediaType MediaType { get; set; }

        /// <summary>
        /// backed up file size
        /// </summary>
        public long BackedupFileSize { get; set; }

        /// <summary>
        /// local file state
        /// </summary>
        public LocalFileState LocalFileState { get; set; }

        /// <summary>
        /// last backup time
        /// </summary>
        public System.DateTime LastBackedupTime { get; set; }

        /// <summary>
        /// file modify time, saved as UTC
        /// </summary>
        public System.DateTime ModiticationTime { get; set; }

        /// <summary>
        /// file modify time local
        /// </summary>
        public System.DateTime? ModiticationTimeLocal { get; set; }
        
        /// <summary>
        /// file creation time, saved as UTC
        /// </summary>
        public System.DateTime CreationTime { get; set; }

        /// <summary>
        /// file creation time, saved as local
        /// </summary>
        public System.DateTime? CreationTimeLocal { get; set; }

        /// <summary>
        /// hash algorithm
        /// </summary>
        public HashAlgorithm? HashAlgorithm { get; set; }

        /// <summary>
        /// hash value
        /// </summary>
        public string HashValue { get; set; }
    }

    /// <summary>
    /// configuration
    /// </summary>
    public class Configuration
    {
        public const string DatabaseVersionKey = "Database.Version";
        public long Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
