/*
 * Declares a file store with write calls (Insert and InsertEnd), batch reads that begin with
 * GetItemsStart and report IsReadEnd, per-folder JSON reads and updates, and indexed and changed
 * totals.
 */
using NorveTor.Indexing;
using NorveTor.JsonModel;
using NorveTor.Native;
using NorveTor.Transfer;
using System.Collections.Generic;

namespace NorveTor.Runner
{
    public interface IFileStore
    {
        SqliteError LastError { get; }

        /// <summary>
        /// 是否由JsonSerial调用，需要特殊处理
        /// </summary>
        bool IsForJsonSerial { get; set; }

        long TotalIndexedFileSize { get; }
        int TotalIndexedFileCount { get; }
        long TotalChangedFileSize { get; }
        int TotalChangedFileCount { get; }

        bool Insert(IndexingFile indexFile);
        void InsertEnd();
        void Close();

        /// <summary>
        /// onlyChangedFiles defaults to true, so a call without arguments asks for changed files
        /// only.
        /// </summary>
        bool GetItemsStart(bool onlyChangedFiles = true);
        IList<TransferItem> GetNextTransferItems(int count);
        IList<IndexingFile> GetNextIndexingItems(int count);

        bool IsReadEnd { get; }

        IList<FolderInfo> GetAllJsonFolders();
        IList<IndexingFile> GetJsonFiles(FolderInfo jFolder);
        bool UpdateJsonData(Dictionary<long, SimpleTransferFile> dicTransferInfos);
    }
}
