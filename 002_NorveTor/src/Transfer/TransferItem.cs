/*
 * Describes one file or folder to transfer: source and target paths, cloud id, name, size, times
 * and database ids. GetItemStream opens the source path through IndexingFile.
 */
using NorveTor.Indexing;
using System;
using System.IO;

namespace NorveTor.Transfer
{
    public class TransferItem
    {
        public TransferItem()
        { }

        public string PathFrom { get; set; }
        public string PathTo { get; set; }
        public string CloudId { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public bool IsDir { get; set; }
        public DateTime ItemModifyTime { get; set; }
        public DateTime ItemCreationTime { get; set; }
        public object CustomData { get; set; }
        public long TranferDbID { get; set; }
        public long FileStoreDbID { get; set; }
        internal bool IsNew { get; set; } = false;
        internal DateTime LastBackupTime { get; set; }

        public Stream GetItemStream()
        {
            return IndexingFile.OpenStream(PathFrom);
        }
    }
}
