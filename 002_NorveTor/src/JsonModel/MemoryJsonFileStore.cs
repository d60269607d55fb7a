/*
 * Keeps all per-file JSON metadata in memory for smaller jobs, keyed by lowercased full path.
 * History entries from AddHistoryFiles and transfer results from AddTransferFile are combined when
 * MergeTransferFiles reads the transfer items from the file store. GenerateFolderMap then walks
 * the indexed files and attaches each matching entry to a FolderInfo, creating every missing
 * parent folder along the way. GetAllFolders and GetJsonFiles serve the result straight from these
 * dictionaries. GenerateFolderMap only places entries already present, so the merge has to run
 * first for transferred files to appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using Newtonsoft.Json;

using NorveTor.Runner;
using NorveTor.Transfer;
using NorveTor.Indexing;
using NorveTor.Error;
using NorveTor.Native;

namespace NorveTor.JsonModel
{
    class MemoryJsonFileStore : IJsonFileStore
    {
        private const int BATCH_FETCH_COUNT = 1000;
        private long _totalFiles = 0;
        private IFileStore _fileStore;
      
        private SqliteError _lastError;
        public SqliteError LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Folders keyed by lowercased path, with drive roots stored without a trailing backslash,
        /// for example c: and c:\a.
        /// </summary>
        private Dictionary<string, FolderInfo> _dicFolders = new Dictionary<string, FolderInfo>();
        private Dictionary<string, JsonFileInfo> _dicJsonFileInfo = new Dictionary<string, JsonFileInfo>();
        /// <summary>
        /// Transfer results keyed by lowercased source path; read only by MergeTransferFile and
        /// emptied once the merge finishes.
        /// </summary>
        private Dictionary<string, SimpleTransferFile> _dicTransferFileInfo = new Dictionary<string, SimpleTransferFile>();

        public MemoryJsonFileStore(long lTotalFiles, IFileStore fileStore)
        {
            _totalFiles = lTotalFiles;
            _fileStore = fileStore;
        }

        /// <summary>
        /// Keyed by path rather than dbId and never flushed; the first entry for a path wins.
        /// </summary>
        public void AddTransferFile(string filePathLwr, SimpleTransferFile simpleJsonFile)
        {
            if (!_dicTransferFileInfo.ContainsKey(filePathLwr))
            {
                _dicTransferFileInfo.Add(filePathLwr, simpleJsonFile);
            }            
        }

        /// <summary>
        /// Folder entries are kept here as well as files. A bare drive like C: gets a backslash, so
        /// the key becomes c:\name rather than c:name.
        /// </summary>
        public void AddHistoryFiles(string folderPath, IList<JsonFileInfo> jFiles)
        {
            if (string.IsNullOrEmpty(folderPath) || (jFiles == null))
            {
                return;
            }


            foreach (JsonFileInfo jFile in jFiles)
            {
                string filePath = folderPath;

                if (folderPath.EndsWith(":"))
                {                    
                    filePath += "\\";
                    filePath = Path.Combine(filePath, jFile.Name).ToLower();
                }
                else
                {                                      
                    filePath = Path.Combine(filePath, jFile.Name).ToLower();
                }

                if (!_dicJsonFileInfo.ContainsKey(filePath))
                {
                    _dicJsonFileInfo.Add(filePath, jFile);
                }
            }
        }

        /// <summary>
        /// Everything already lives in memory, so there is nothing to write.
        /// </summary>
        public void FlushCache()
        {
        }

        //Get items from SQLite, and merge
        public void MergeTransferFiles()
        {
            // Reads transfer items in batches and merges each by its lowercased source path. The
            // transfer cache is cleared afterwards, so a later merge finds no CRC or data to copy.
            _fileStore.GetItemsStart(true);
            while (!_fileStore.IsReadEnd)
            {
                IList<TransferItem> transItemsList = _fileStore.GetNextTransferItems(BATCH_FETCH_COUNT);

                if (transItemsList != null)
                {
                    foreach (TransferItem item in transItemsList)
                    {
                        MergeTransferFile(item.PathFrom.ToLower(), item);
                    }

                    transItemsList.Clear();
                }
            }

            _dicTransferFileInfo.Clear();
        }

        /// <summary>
        /// Updates the existing history entry in place, or creates and registers a new one, then
        /// overwrites its name, size and times from the transfer item. The attribute becomes
        /// Archive whatever it was before. CRC and Data are copied only when a transfer result
        /// exists for the path. Otherwise a history entry keeps its old values, and a new entry
        /// keeps CRC 0 and an empty list.
        /// </summary>
        private void MergeTransferFile(string filePathLwr, TransferItem item)
        {                     
            JsonFileInfo jsInfo = null;            
            if (_dicJsonFileInfo.ContainsKey(filePathLwr))
            {
                jsInfo = _dicJsonFileInfo[filePathLwr];
            }
            else
            {                
                 jsInfo = new JsonFileInfo();
                _dicJsonFileInfo.Add(filePathLwr, jsInfo);
            }

            jsInfo.Name = Path.GetFileName(item.PathFrom);
            jsInfo.Size = item.Size;
            jsInfo.Attr = (int)System.IO.FileAttributes.Archive;
            jsInfo.CreateStr = JsonFileInfo.FormatDateTime(item.ItemCreationTime.ToLocalTime());
            jsInfo.LastWStr = JsonFileInfo.FormatDateTime(item.ItemModifyTime.ToLocalTime());

            jsInfo.LastWUTCStr = JsonFileInfo.FormatDateTime(item.ItemModifyTime.ToUniversalTime());            

            jsInfo.LastAStr = JsonFileInfo.MINI_TIME_STRING;
            jsInfo.LastAUTCStr = JsonFileInfo.MINI_TIME_STRING;

            SimpleTransferFile simpleJsonFile = null;
            if (_dicTransferFileInfo.ContainsKey(filePathLwr))
            {
                simpleJsonFile = _dicTransferFileInfo[filePathLwr];
                jsInfo.CRC = simpleJsonFile.CRC;
                // The same list object is now shared by the entry and the cached transfer result.
                jsInfo.Data = simpleJsonFile.Data;
            }
        }
       

        /// <summary>
        /// Returns null when no entry exists for the path.
        /// </summary>
        private JsonFileInfo GetJsonFileByPath(string filePathLwr)
        {
            JsonFileInfo file = null;

            if (_dicJsonFileInfo.ContainsKey(filePathLwr))
            {
                file = _dicJsonFileInfo[filePathLwr];
            }

            return file;
        }

        /// <summary>
        /// Sorts the folder's entries by name; a null folder gives an empty list.
        /// </summary>
        public IList<JsonFileInfo> GetJsonFiles(FolderInfo jFolder)
        {
            IList<JsonFileInfo> jFilesList = new List<JsonFileInfo>();

            if (jFolder != null)
            {
                foreach (JsonFileInfo jInfo in jFolder.FileSystemInfos.OrderBy(i => (i.Name)))
                {
                    jFilesList.Add(jInfo);
                }
            }
                
            return jFilesList;
        }

        /// <summary>
        /// Ordered by lowercased folder key.
        /// </summary>
        public IList<FolderInfo> GetAllFolders()
        {
            IList<FolderInfo> jFolderList = new List<FolderInfo>();
            foreach (var kvp in _dicFolders.OrderBy(i => (i.Key)))
            {
                jFolderList.Add(kvp.Value);
            }

            return jFolderList;
        }

        public void Close()
        {
            _dicTransferFileInfo.Clear();
            _dicFolders.Clear();
            _dicJsonFileInfo.Clear();
        }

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
        /// Failed files are logged and skipped, and indexed files with no entry in the dictionary
        /// are left out of the map. Each placed file joins the folder named by its directory, which
        /// is created on demand.
        /// </summary>
        public void GenerateFolderMap(List<FailedFile> failedFileList)
        {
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
                            JsonFileInfo jsFileInfo = GetJsonFileByPath(filePath);

                            if (jsFileInfo != null)
                            {
                                // For a file on a drive root, GetDirectoryName returns a path like
                                // C:\, which GetAndCreateFolderInfo trims to the c: key.
                                FolderInfo folderInfo = GetAndCreateFolderInfo(Path.GetDirectoryName(idxFile.FullName), _dicFolders);
                                if (folderInfo != null)
                                {
                                    folderInfo.FileSystemInfos.Add(jsFileInfo);
                                }
                            }
                        }//if                     
                    }//foreach

                    idxItemsList.Clear();
                }//if
            }//while
        }

        /// <summary>
        /// Trims the backslash from a drive root, so C:\ becomes C: and matches the key
        /// CreateFolderInfo uses. Builds the folder chain when the lowercased key is missing, then
        /// returns the stored FolderInfo, or null if the key is still absent.
        /// </summary>
        public static FolderInfo GetAndCreateFolderInfo(string folder, Dictionary<string, FolderInfo> dicFolders)
        {
            FolderInfo fInfo = null;        

            if(string.Compare(Path.GetPathRoot(folder), folder, true) == 0)
            {
                folder = folder.TrimEnd('\\');
            }
           
            string folderLwr = folder.ToLower();
            if (!dicFolders.ContainsKey(folderLwr))
            {
                CreateFolderInfo(folder, dicFolders);
            }

            if (dicFolders.ContainsKey(folderLwr))
            {
                fInfo = dicFolders[folderLwr];
            }
            return fInfo;
        }

        /// <summary>
        /// Recursive: builds parents before the folder itself and adds a directory entry to the
        /// parent's list. Trace for C:\a\b with nothing stored: parent C:\a is missing, so it
        /// recurses. C:\a's parent C:\ trims to C:, which is missing and is a root, so c: is added
        /// with no entry anywhere. Back up, c:\a is added with a directory entry a in c:, then
        /// c:\a\b is added with entry b in c:\a.
        /// </summary>
        public static void CreateFolderInfo(string folder, Dictionary<string, FolderInfo> dicFolders)
        {
            FolderInfo fInfo = new FolderInfo();
            // The name keeps the casing of the first path seen; only the key is lowercased.
            fInfo.Name = folder;

            string pathRoot = Path.GetPathRoot(folder);
            pathRoot = pathRoot.TrimEnd('\\');
            if (pathRoot == folder)
            {
                if (!dicFolders.ContainsKey(pathRoot.ToLower()))
                {
                    dicFolders.Add(pathRoot.ToLower(), fInfo);
                }
            }
            else
            {
                string name = Path.GetFileName(folder);
                string parentFolder = Path.GetDirectoryName(folder);

                if (Path.GetPathRoot(parentFolder) == parentFolder)
                {
                    parentFolder = parentFolder.TrimEnd('\\');
                }
                if (!dicFolders.ContainsKey(parentFolder.ToLower()))
                {
                    CreateFolderInfo(parentFolder, dicFolders);
                }

                if (!dicFolders.ContainsKey(folder.ToLower()))
                {
                    dicFolders.Add(folder.ToLower(), fInfo);
                }

                // Directory marker for the parent's listing: size 0, the Directory attribute, and
                // every time set to the minimum string. Roots never get one because they have no
                // parent.
                JsonFileInfo file = new JsonFileInfo();
                file.Name = name;
                file.Size = 0;
                file.Attr = (int)System.IO.FileAttributes.Directory;
                file.CreateStr = JsonFileInfo.MINI_TIME_STRING;
                file.LastWStr = JsonFileInfo.MINI_TIME_STRING;
                file.LastWUTCStr = JsonFileInfo.MINI_TIME_STRING;
                file.LastAStr = JsonFileInfo.MINI_TIME_STRING;
                file.LastAUTCStr = JsonFileInfo.MINI_TIME_STRING;

                if (dicFolders.ContainsKey(parentFolder.ToLower()))
                {
                    dicFolders[parentFolder.ToLower()].FileSystemInfos.Add(file);
                }
            }
        }
    }
}
