/*
 * Collects per-file JSON metadata for large jobs by moving history entries into a new .db file and
 * transfer entries into the shared file store in batches, rather than holding them all in memory.
 * AddHistoryFiles and AddTransferFile fill two caches, and FlushCache drains them once they pass
 * their limits. GenerateFolderMap then walks every indexed item of the file store in batches. For
 * items that have no JSON data yet, it copies the stored history record and writes those updates
 * back. Folder and file reads go straight to the file store, and each IndexingFile is converted
 * into a JsonFileInfo. The database opens in the constructor and stays open until Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Alphaleonis.Win32.Filesystem;
using Utilities.Common;

using NorveTor.Error;
using NorveTor.Indexing;
using NorveTor.Database;
using NorveTor.Runner;
using System.IO;
using BackItUp.NLogger;
using NorveTor.Native;

namespace NorveTor.JsonModel
{
    class DatabaseJsonFileStore : IJsonFileStore
    {
        /// <summary>
        /// Upper bound on items per batch read from the file store, and also the history-cache size
        /// above which AddHistoryFiles flushes.
        /// </summary>
        private const int BATCH_FETCH_COUNT = 1000;

        private JsonFileDatabase _database;

        private IFileStore _fileStore;

        /// <summary>
        /// Outcome of the latest flush: first the file store's error after transfer entries are
        /// written, then replaced by the database result when history entries were also written. It
        /// is left as before when both caches are empty.
        /// </summary>
        private SqliteError _lastError;
        public SqliteError LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Builds the file name from the current local time in ticks under
        /// FolderDefine.FileStoreFolder, so stores created at different moments get different
        /// database files.
        /// </summary>
        protected string GetJsonFileDatabasePath()
        {
            string fileName = string.Format("JsonFile_{0}.db", DateTime.Now.Ticks);
            return Alphaleonis.Win32.Filesystem.Path.Combine(FolderDefine.FileStoreFolder, fileName);
        }

        /// <summary>
        /// Opens the database at once; it stays open until Close.
        /// </summary>
        public DatabaseJsonFileStore(long lTotalCount, IFileStore fileStore)
        {
            _fileStore = fileStore;

            string path = GetJsonFileDatabasePath();

            _database = new JsonFileDatabase(path);
            _database.Open();
        }
        // Temp save.
        private Dictionary<string, JsonFileInfo> _dicHistoryFiles = new Dictionary<string, JsonFileInfo>();

        /// <summary>
        /// Pending transfer entries keyed by their file-store dbId. A second entry with the same
        /// dbId is ignored, so the first one wins.
        /// </summary>
        private Dictionary<long, SimpleTransferFile> _dicTransferFiles = new Dictionary<long, SimpleTransferFile>();

        /// <summary>
        /// Flushes both caches once more than 500 transfer entries are pending, that is when the
        /// 501st distinct dbId arrives. Any exception, including one thrown by the flush, is logged
        /// and swallowed.
        /// </summary>
        public void AddTransferFile(string filePathLwr, SimpleTransferFile simpleJsonFile)
        {
            try
            {
                if (!_dicTransferFiles.ContainsKey(simpleJsonFile.dbId))
                {
                    _dicTransferFiles.Add(simpleJsonFile.dbId, simpleJsonFile);
                }

                if (_dicTransferFiles.Count > 500)
                {
                    FlushCache();
                }
            }
            catch (Exception ex)
            {
                LogHelper.DefaultLogger.InfoFormat("AddTransferFile", new object[] { ex });
            }
        }


        /// <summary>
        /// Folder entries are skipped. Each file is keyed by its lowercased full path, and a path
        /// already cached keeps its first entry. The size check runs once per call, after the whole
        /// list, so one large call can leave far more than 1000 entries pending until it ends.
        /// </summary>
        public void AddHistoryFiles(string folderPath, IList<JsonFileInfo> jFiles)
        {
            if (string.IsNullOrEmpty(folderPath) || (jFiles == null))
            {
                return;
            }


            foreach (JsonFileInfo jInfo in jFiles)
            {
                if (!jInfo.IsFolder)
                {
                    string filePath = folderPath;

                    // A bare drive such as C: gets a backslash first, so the combined key becomes
                    // c:\name rather than the drive-relative c:name.
                    if (folderPath.EndsWith(":"))
                    {
                        filePath += "\\";
                        filePath = Alphaleonis.Win32.Filesystem.Path.Combine(filePath, jInfo.Name).ToLower();
                    }
                    else
                    {
                        filePath = Alphaleonis.Win32.Filesystem.Path.Combine(filePath, jInfo.Name).ToLower();
                    }

                    if (!_dicHistoryFiles.ContainsKey(filePath))
                    {                    
                        _dicHistoryFiles.Add(filePath, jInfo);
                    }
                }
            }

            if (_dicHistoryFiles.Count > BATCH_FETCH_COUNT)
            {
                FlushCache();
            }
        }

        // Seems don't need.
        public void MergeTransferFiles()
        {
        }

        // Save left files in cache.
        public void FlushCache()
        {
            // Transfer entries go to the file store and history entries to the database. Each
            // cache is cleared right after its write, whatever the result.
            SqliteError lastError = SqliteError.SQLITE_OK;
            if (_dicTransferFiles.Count > 0)
            {
                _fileStore.UpdateJsonData(_dicTransferFiles);
                _dicTransferFiles.Clear();

                _lastError = _fileStore.LastError;
            }

            if (_dicHistoryFiles.Count > 0)
            {
                lastError = _database.AddFiles(_dicHistoryFiles);
                _dicHistoryFiles.Clear();

                _lastError = lastError;
            }            
        }

        /// <summary>
        /// Looks up a previously flushed history record by lowercased path; GenerateFolderMap
        /// treats null as no history for that file.
        /// </summary>
        private SimpleTransferFile GetHistoryJsonFileByPath(string filePathLwr)
        {
            return _database.GetFile(filePathLwr);
        }

        public IList<FolderInfo> GetAllFolders()
        {
            return _fileStore.GetAllJsonFolders();
        }

        /// <summary>
        /// Files come from the file store already grouped by folder, then are sorted by full name
        /// and converted one by one. A null folder yields an empty list.
        /// </summary>
        public IList<JsonFileInfo> GetJsonFiles(FolderInfo jFolder)
        {
            IList<JsonFileInfo> jFilesList = new List<JsonFileInfo>();

            IList<IndexingFile> idxFiles = _fileStore.GetJsonFiles(jFolder);

            if (idxFiles != null)
            {
                if (jFolder != null)
                {
                    foreach (IndexingFile idxFile in idxFiles.OrderBy(i => (i.FullName)))
                    {
                        JsonFileInfo jsonFile = IndexingFileToJsonFile(idxFile);
                        jFilesList.Add(jsonFile);
                    }
                }
            }
            else
            {
                LogHelper.DefaultLogger.InfoFormat("GetJsonFiles Path:{0}, List == null", new object[] { jFolder.Name });
            }

            return jFilesList;
        }

        /// <summary>
        /// Directories carry the minimum-time string for every timestamp. Files get local creation
        /// and write times plus the UTC write time. Access times are always the minimum string.
        /// </summary>
        private JsonFileInfo IndexingFileToJsonFile(IndexingFile idxFile)
        {
            JsonFileInfo jsInfo = new JsonFileInfo();
            jsInfo.Name = Alphaleonis.Win32.Filesystem.Path.GetFileName(idxFile.FullName);
            jsInfo.Size = idxFile.Length;
            jsInfo.Attr = (int)idxFile.Attributes;
            if ((idxFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                jsInfo.CreateStr = JsonFileInfo.MINI_TIME_STRING;
                jsInfo.LastWStr = JsonFileInfo.MINI_TIME_STRING;
                jsInfo.LastWUTCStr = JsonFileInfo.MINI_TIME_STRING;
            }
            else
            {
                jsInfo.CreateStr = JsonFileInfo.FormatDateTime(idxFile.CreationTime.ToLocalTime());
                jsInfo.LastWStr = JsonFileInfo.FormatDateTime(idxFile.ModificationTime.ToLocalTime());

                jsInfo.LastWUTCStr = JsonFileInfo.FormatDateTime(idxFile.ModificationTime.ToUniversalTime());      
            }

            jsInfo.LastAStr = JsonFileInfo.MINI_TIME_STRING;
            jsInfo.LastAUTCStr = JsonFileInfo.MINI_TIME_STRING;
            jsInfo.CRC = idxFile.CRC;

            //  "Data" : [{
            //                      "UID" : "F7B8ACE933DBCD3D",
            //                      "Pos" : 0,
            //                      "Size" : 3264,
            //                      "Flag" : 1
            //                  }]
            if (!string.IsNullOrEmpty(idxFile.JsonData) && 
                idxFile.JsonData.StartsWith("[") &&
                idxFile.JsonData.EndsWith("]"))
            {
                // Parsed only when the stored text is bracketed like a JSON array, as in the
                // sample above; otherwise Data stays the empty list a new JsonFileInfo starts
                // with.
                jsInfo.Data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Data>>(idxFile.JsonData);
            }



            return jsInfo;
        }
        /// <summary>
        /// Closes and drops the database, so a second Close leaves it alone. Both caches are
        /// cleared without being written, so FlushCache must run first if pending entries are to be
        /// kept.
        /// </summary>
        public void Close()
        {
            if (_database != null)
            {
                _database.Close();
                _database = null;
            }

            _dicHistoryFiles.Clear();
            _dicTransferFiles.Clear();
        }

        /// <summary>
        /// Linear case-insensitive scan, run once per indexed file, so the cost grows with indexed
        /// items times failed entries.
        /// </summary>
        protected bool IsFailedFile(List<FailedFile> failedFileList, string filePath)
        {
            bool isFailedFile = false;

            foreach (FailedFile ffInfo in failedFileList)
            {
                if (string.Compare(ffInfo.FilePath, filePath, true) == 0)// Ignore case.
                {
                    isFailedFile = true;
                    break;
                }
            }

            return isFailedFile;
        }

        /// <summary>
        /// Fills in missing JSON data for indexed files from the history database instead of
        /// building folder objects in memory. Failed files are logged and skipped, items that
        /// already have JSON data are left alone, and items with no history record are passed over.
        /// </summary>
        public void GenerateFolderMap(List<FailedFile> failedFileList)
        {
            // Keyed by the indexed item's own dbId, so each update targets that item rather than
            // the history record it came from.
            Dictionary<long, SimpleTransferFile> dicTranferFilesForUpdate = new Dictionary<long, SimpleTransferFile>();

            // History cached by AddHistoryFiles is written first, so the lookups below find it.
            FlushCache();
            // Starts a batched read of indexing items; the loop ends when the store reports
            // IsReadEnd.
            _fileStore.GetItemsStart(false);
            while (!_fileStore.IsReadEnd)
            {
                IList<IndexingFile> idxItemsList = _fileStore.GetNextIndexingItems(BATCH_FETCH_COUNT);

                if (idxItemsList != null)
                {
                    foreach (IndexingFile idxFile in idxItemsList)
                    {
                        string filePath = idxFile.FullName.ToLower();

                        if (IsFailedFile(failedFileList, filePath))
                        {
                            LogHelper.DefaultLogger.InfoFormat("Nbix, Failed File, Ignore it,[{0}]", new object[] { filePath });
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(idxFile.JsonData))
                            {
                                SimpleTransferFile simpleJsonFile = GetHistoryJsonFileByPath(filePath);

                                if (simpleJsonFile == null)
                                {
                                    continue;
                                }
                                else
                                {
                                    dicTranferFilesForUpdate.Add(idxFile.dbId, simpleJsonFile);
                                }
                            }

                            // Writes once more than 500 updates are pending, which keeps memory
                            // bounded on very large jobs.
                            if (dicTranferFilesForUpdate.Count > 500)
                            {
                                _fileStore.UpdateJsonData(dicTranferFilesForUpdate);
                                dicTranferFilesForUpdate.Clear();
                            }
                        }//if                     
                    }//foreach

                    idxItemsList.Clear();
                }//if
            }//while

            if (dicTranferFilesForUpdate.Count > 0)
            {
                _fileStore.UpdateJsonData(dicTranferFilesForUpdate);
                dicTranferFilesForUpdate.Clear();
            }
            // A last flush leaves both caches empty and sets LastError before the caller moves on.
            FlushCache();
        }
    }
}
