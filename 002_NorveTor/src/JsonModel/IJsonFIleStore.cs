/*
 * Contract for a store of JSON file records. It collects transfer and history entries, merges and
 * flushes them, builds a folder map from failed files, reads folders and their files back, and
 * exposes the last SqliteError.
 */
using NorveTor.Error;
using NorveTor.Native;
using System.Collections.Generic;

namespace NorveTor.JsonModel
{
    public interface IJsonFileStore
    {
        SqliteError LastError { get; }
        void AddTransferFile(string filePathLwr, SimpleTransferFile simpleJsonFile);
        void AddHistoryFiles(string folderPath, IList<JsonFileInfo> jFiles);
        void MergeTransferFiles();
        void FlushCache();
        void GenerateFolderMap(List<FailedFile> failedFileList);
        IList<JsonFileInfo> GetJsonFiles(FolderInfo jFolder);
        IList<FolderInfo> GetAllFolders();
        void Close();
    }
}
