using Alphaleonis.Win32.Filesystem;

using NLogHelper = BackItUp.NLogger.LogHelper;

namespace NorveTor.Indexing.Internal
{
    /// <summary>
    /// File context save in table JobIndexing
    /// </summary>
    public class JobIndexingFile : IndexingFile
    {
        /// <summary>
        /// JobIndexingFile contructor with parameter
        /// </summary>
        /// <param name="path">fullName of file or directory</param>
        /// <param name="attr">attributes of file or directory</param>
        /// <param name="len">file length</param>
        /// <param name="dtCreation">file creation date</param>
        /// <param name="dtModify">file last modify date</param>
        public JobIndexingFile(string path, System.IO.FileAttributes attr, long len, System.DateTime dtCreation, System.DateTime dtModify)
        {
            FullName = path;
            Attributes = attr;
            Length = len;
            CreationTime = dtCreation;
            ModificationTime = dtModify;
        }

        protected JobIndexingFile(FileSystemInfo info)
        {
            FullName = info.FullName;
            Attributes = info.Attributes;

            // Only FileInfo carries a length, so directories are recorded with Length 0.
            Length = (info is FileInfo) ? (info as FileInfo).Length : 0;
            // Timestamps read from disk are stored as UTC. The public constructor stores whatever
            // values it is given, unconverted.
            CreationTime = info.CreationTimeUtc;
            ModificationTime = info.LastWriteTimeUtc;
        }

        /// <summary>
        /// Create new instance of JobIndexingFile by FileSystemInfo
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static JobIndexingFile CreateInstance(FileSystemInfo info)
        {
            // Any failure while reading the entry's attributes is logged at debug level and turns
            // into null, so callers must check for null.
            try
            {
                return new JobIndexingFile(info);
            }
            catch (System.Exception ex)
            {
                NLogHelper.IndexLogger.Debug("JobIndexingFile.CreateInstance(FileSystemInfo) catch exception", ex);
                return null;
            }
        }

        /// <summary>
        /// Create new instance of JobIndexingFile by file or directory path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static JobIndexingFile CreateInstance(string path)
        {
            try
            {
                // Files are checked before directories. A path that is neither, or whose check
                // throws, returns null.
                if (File.Exists(path))
                    return new JobIndexingFile(new FileInfo(path));
                else if (Directory.Exists(path))
                    return new JobIndexingFile(new DirectoryInfo(path));
            }
            catch (System.Exception ex)
            {
                NLogHelper.IndexLogger.Debug("JobIndexingFile.CreateInstance(string) catch exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Update information
        /// </summary>
        /// <param name="info"></param>
        public void Update(IndexingFile info)
        {
            // Copies each field from info, assigning only where the value differs; FullName is
            // overwritten too, so info need not share this path.
            if (this.FullName != info.FullName)
                this.FullName = info.FullName;

            if (this.Length != info.Length)
                this.Length = info.Length;

            if (this.Attributes != info.Attributes)
                this.Attributes = info.Attributes;

            if (this.CreationTime != info.CreationTime)
                this.CreationTime = info.CreationTime;

            if (this.ModificationTime != info.ModificationTime)
                this.ModificationTime = info.ModificationTime;
        }
    }
}
