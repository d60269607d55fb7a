/*
 * Describes one indexed file or folder. Subclasses set the file metadata, and callers fill in the
 * transfer bookkeeping: target, new and changed flags, database ids, CRC and JSON. A static helper
 * opens a path for read-only access through the long-path filesystem library and logs each
 * attempt.
 */
using NorveTor.Error;
using NorveTor.Indexing.Internal;
using NorveTor.Models;
using System.IO;

namespace NorveTor.Indexing
{
    public abstract class IndexingFile
    {
        public string FullName { get; protected set; }
        public long Length { get; protected set; }
        public FileAttributes Attributes { get; protected set; }
        public System.DateTime CreationTime { get; protected set; }
        public System.DateTime ModificationTime { get; protected set; }
        public string TargetID { get; set; }
        public bool IsNewAdd { get; set; }
        public bool IsChanged { get; set; }
        public long TransferDbId { get; set; }        // 传输记录的DB ID
        public long FolderDbId { get; set; }          // 所在文件夹的传输记录的DB ID
        public uint CRC { get; set; }
        public string JsonData { get; set; }
        public long dbId { set; get; }

        /// <summary>
        /// Opens an existing file read-only. Any failure is logged with its original exception and
        /// then rethrown as a bare IOException, so callers see no inner detail and need only catch
        /// IOException.
        /// </summary>
        static public FileStream OpenStream(string filePath)
        {
            try
            {
                BackItUp.NLogger.LogHelper.IndexLogger.InfoFormat("==>OpenStream FilePath:{0}", filePath);
                return Alphaleonis.Win32.Filesystem.File.Open(filePath, FileMode.Open, FileAccess.Read);
            }
            catch (System.Exception ex)
            {
                BackItUp.NLogger.LogHelper.IndexLogger.Error("OpenStream Failed", ex);
                throw new System.IO.IOException();
            }
        }

        /// <summary>
        /// True when the Directory flag is set. For example, Directory|Hidden gives true and
        /// Archive alone gives false.
        /// </summary>
        public bool IsDirectory { get { return (Attributes & FileAttributes.Directory) != 0; } }
    }
}
