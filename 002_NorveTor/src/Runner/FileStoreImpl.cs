/*
 * Collects IndexingFile records passed to Insert, keeps running counts and byte totals of indexed,
 * changed and newly added files, and writes the records to a FileStoreDatabase in batches once
 * either in-memory buffer passes 1000 entries; InsertEnd flushes what is left and blocks further
 * inserts. When IsForJsonSerial is set, each file's directory is mapped to a FolderInfo with an
 * ascending numeric id, and missing ancestors are created recursively and queued as directory
 * records. In that mode a TargetID of the form CRC/Json is also split into CRC and JsonData.
 * Reading is separate: GetItemsStart opens a query, then GetNextIndexingItems or
 * GetNextTransferItems pull pages until IsReadEnd. The folder map lives only in memory and is
 * cleared, with both buffers, by Close.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Database;
using NorveTor.Indexing;
using NorveTor.Indexing.Internal;
using NorveTor.JsonModel;
using NorveTor.Native;
using NorveTor.Transfer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorveTor.Runner
{
    /// <summary>
    /// 文件存储
    /// </summary>
    public class FileStoreImpl : IFileStore
    {
        #region 属性成员
        /// <summary>
        /// IFileStore 操作的数据库接口
        /// </summary>
        private FileStoreDatabase _database;

        #region 全局属性匹配
        /// <summary>
        /// 是否已经结束
        /// </summary>
        private bool _isInsertEnd;

        /// <summary>
        /// 新建文件的总大小
        /// </summary>
        private long _newAddFileSize = 0;

        /// <summary>
        /// 新建文件的数量
        /// </summary>
        private int _newAddFileCount = 0;

        /// <summary>
        /// 设定过程是向json文件转储而不需要插入数据库，需要做额外的处理，目前的使用场景是
        /// 历史备份文件版本生成和同步删除组合为json文件时
        /// </summary>
        private bool _isForJsonSerial = false;

        /// <summary>
        /// 存取发生数据库错误的信息
        /// </summary>
        private SqliteError _lastError = SqliteError.SQLITE_OK;

        /// <summary>
        /// 修改过的文件的总大小
        /// </summary>
        private long _totalChangedFileSize = 0;

        /// <summary>
        /// 修改过的文件的总个数
        /// </summary>
        private int _totalChangedFileCount = 0;

        /// <summary>
        /// 索引到的的总大小
        /// </summary>
        private long _totalIndexedFileSize = 0;

        /// <summary>
        /// 索引到的的总个数
        /// </summary>
        private int _totalIndexedFileCount = 0;
        #endregion 全局属性匹配

        /// <summary>
        /// 未刷新到数据库的缓存文件
        /// </summary>
        private IList<IndexingFile> _unflushedFiles = new List<IndexingFile>();

        /// <summary>
        /// files 中 TargetId 中的Json 数据分隔符
        /// TargetId 格式为
        /// {CRC}/{Json}
        /// CRC为Json数据的校验值
        /// </summary>
        private static char[] JsonDataSeparator = new char[] { '/' };

        /// <summary>
        /// Folder format目录中的Id
        /// </summary>
        private long _folderIdIndex = 1;

        /// <summary>
        /// 记录folder的相关信息，如果没有，创建新的对象实例
        /// </summary>
        private Dictionary<string, FolderInfo> _dicFolderMap = new Dictionary<string, FolderInfo>();

        /// <summary>
        /// 未刷新的输出 folders 的文件对象缓存
        /// </summary>
        private IList<IndexingFile> _unflushedFolderFormatFiles = new List<IndexingFile>();

        /// <summary>
        /// 设定过程是向json文件转储而不需要插入数据库，需要做额外的处理，目前的使用场景是
        /// 历史备份文件版本生成和同步删除组合为json文件时
        /// 为true时 索引插入时需要做额外的赋值操作，将file path 转换为 folders 和files两部分
        /// </summary>
        public bool IsForJsonSerial
        {
            get { return _isForJsonSerial; }
            // Must be set before the first Insert; files inserted earlier get no FolderDbId and no
            // CRC/JsonData split.
            set { _isForJsonSerial = value; }
        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public SqliteError LastError { get { return _lastError; } }

        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbPath">文件缓存的数据库缓存路径</param>
        public FileStoreImpl(string dbPath)
        {
            // The database is opened here, and methods other than Close and UpdateJsonData use
            // _database without a null check, so they work only between construction and Close.
            _database = new FileStoreDatabase(dbPath);
            _database.Open();
        }

        /// <summary>
        /// 释放数据库 资源
        /// </summary>
        public void Close()
        {
            // The null check lets Close be called more than once.
            if (_database != null)
            {
                _database.Close();
                _database = null;
            }
            // Buffered entries are dropped here rather than written, so InsertEnd must run before
            // Close for them to reach the database.
            this._unflushedFolderFormatFiles.Clear();
            this._dicFolderMap.Clear();
            this._unflushedFiles.Clear();
        }

        #region 全局属性成员


        /// <summary>
        /// 修改过的文件的总大小
        /// </summary>
        public long TotalChangedFileSize { get { return _totalChangedFileSize; } }

        /// <summary>
        /// 修改过的文件的总个数
        /// </summary>
        public int TotalChangedFileCount { get { return _totalChangedFileCount; } }
        /// <summary>
        /// 索引到的的总大小
        /// </summary>
        public long TotalIndexedFileSize { get { return _totalIndexedFileSize; } }
        /// <summary>
        /// 索引到的的总个数
        /// </summary>
        public int TotalIndexedFileCount { get { return _totalIndexedFileCount; } }

        #endregion
        /// <summary>
        /// 插入需要索引的文件
        /// </summary>
        /// <param name="indexFile">索引文件对象</param>
        /// <returns></returns>
        public bool Insert(IndexingFile indexFile)
        {
            // After InsertEnd, inserts are refused and logged instead of buffered.
            if (_isInsertEnd)
            {
                LogHelper.DefaultLogger.Error($"FileStoreImpl, Insert, Already reach InsertEnd mode, cannot insert again");
                return false;
            }

            #region 统计计算全局属性

            // The counters are updated before the try block, so a file whose insert later throws
            // is still counted; a file that is both changed and new counts in both tallies.
            if (indexFile.IsChanged)
            {
                _totalChangedFileCount++;
                _totalChangedFileSize += indexFile.Length;
            }
            if (indexFile.IsNewAdd)
            {
                _newAddFileSize += indexFile.Length;
                _newAddFileCount++;
            }
            _totalIndexedFileCount++;
            _totalIndexedFileSize += indexFile.Length;

            #endregion

            try
            {
                if (this.IsForJsonSerial)
                {
                    // 将 file path 修改为 folder files 形式
                    // 直接转储为Json文件 ，不需要插入数据库
                    // 将文件实例的路径根据已有的情况转换为相应的
                    string directoryPath = Path.GetDirectoryName(indexFile.FullName);
                    // For "C:\a\b.txt" the directory is "C:\a"; for "C:\b.txt" it is "C:\", which
                    // GetAndCreateFolderInfo trims to the "C:" key.
                    var folder = this.GetAndCreateFolderInfo(directoryPath);

                    indexFile.FolderDbId = folder.Id;

                    if (!string.IsNullOrEmpty(indexFile.TargetID))
                    {
                        // Splitting with a count of 2 cuts only at the first '/', so slashes
                        // inside the Json survive: "12345/{"p":"x/y"}" gives CRC 12345 and
                        // JsonData {"p":"x/y"}. Without a '/', CRC and JsonData stay as they were.
                        // A non-numeric prefix makes ToUInt32 throw, the catch returns false, and
                        // the file is never buffered.
                        var strs = indexFile.TargetID.Split(FileStoreImpl.JsonDataSeparator, 2);
                        if (strs != null && strs.Length == 2)
                        {
                            indexFile.CRC = Convert.ToUInt32(strs[0]);
                            indexFile.JsonData = strs[1];
                        }
                    }
                }
                _unflushedFiles.Add(indexFile);
                // A flush fires when either buffer reaches 1001 entries; queued folder records are
                // written only here or in InsertEnd.
                if ((_unflushedFiles.Count > 1000) || (_unflushedFolderFormatFiles.Count > 1000))
                {
                    // Database errors from the flush land only in LastError, so Insert still
                    // returns true; an exception thrown by the flush is caught below and gives
                    // false.
                    this.FlashCache();
                }

            }
            catch (Exception e)
            {
                LogHelper.DefaultLogger.Error($"FileStoreImpl, Insert exception:", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 刷新数据到数据库文件
        /// </summary>
        private void FlashCache()
        {
            // Both buffers are cleared even when InsertFiles reports an error, so a failed batch
            // is not written again.
            SqliteError error = SqliteError.SQLITE_OK;
            if (_unflushedFiles.Count > 0)
            {
                // Files go first and queued folder records second, both through InsertFiles.
                error = _database.InsertFiles(_unflushedFiles);
                _unflushedFiles.Clear();
            }
            if (_unflushedFolderFormatFiles.Count > 0)
            {
                // The error from the first batch is kept if it failed, so LastError shows the
                // first failed write of this flush.
                SqliteError folderError = _database.InsertFiles(_unflushedFolderFormatFiles);
                if (error == SqliteError.SQLITE_OK)
                {
                    error = folderError;
                }
                _unflushedFolderFormatFiles.Clear();
            }
            // LastError is overwritten on every flush, so a flush with both buffers empty resets
            // it to SQLITE_OK.
            _lastError = error;
        }

        /// <summary>
        /// 记录文件操作结束
        /// </summary>
        public void InsertEnd()
        {
            // The flush happens before the flag is set; calling InsertEnd a second time flushes
            // empty buffers and resets LastError to SQLITE_OK.
            FlashCache();
            _isInsertEnd = true;

            LogHelper.IndexLogger.InfoFormat("TotalIndexedFileCount={0}, TotalIndexedFileSize={1}",
                TotalIndexedFileCount, TotalIndexedFileSize);
            LogHelper.IndexLogger.InfoFormat("TotalChangedFileCount={0}, TotalChangedFileSize={1}",
                TotalChangedFileCount, TotalChangedFileSize);
            LogHelper.IndexLogger.InfoFormat("newAddFileCount={0}, newAddFileSize={1}",
                _newAddFileCount, _newAddFileSize);
        }

        /// <summary>
        /// 获取指定类型文件的全部信息
        /// </summary>
        /// <param name="onlyChangedFiles">是否仅仅是修改过的文件，true 表示是</param>
        /// <returns>成功 返回true ,失败返回false</returns>
        public bool GetItemsStart(bool onlyChangedFiles = true)
        {
            // Starts the read that GetNextIndexingItems and GetNextTransferItems then page
            // through; the default reads only changed files.
            return _database.GetFilesStart(onlyChangedFiles);
        }

        /// <summary>
        /// 获取用于索引文件的文件对象列表
        /// </summary>
        /// <param name="count">期望获取的个数</param>
        /// <returns>返回整理好的IndexingFile列表，可能少于count个，如果到末尾的话，返回结束表示。</returns>
        public IList<IndexingFile> GetNextIndexingItems(int count)
        {
            // Unlike GetNextTransferItems, exceptions from the database are not caught here.
            return _database.GetNextFiles(count);
        }

        /// <summary>
        /// 获取用于上传文件的文件对象列表
        /// </summary>
        /// <param name="count">期望获取的个数</param>
        /// <returns>返回整理好的TransferItem列表，可能少于count个，如果到末尾的话，返回结束表示。</returns>
        public IList<TransferItem> GetNextTransferItems(int count)
        {
            // Stays null when the database returns null or an exception is caught and logged,
            // which callers must tell apart from an empty list.
            IList<TransferItem> resultlst = null;
            try
            {
                IList<IndexingFile> lst = _database.GetNextFiles(count);
                if (lst != null)
                {
                    resultlst = new List<TransferItem>();
                    foreach (var file in lst)
                    {
                        // Each row becomes a file item (IsDir false), and TargetID is copied as
                        // the CloudId unchanged.
                        TransferItem tfi = new TransferItem()
                        {
                            PathFrom = file.FullName,
                            CloudId = file.TargetID,
                            Name = Path.GetFileName(file.FullName),
                            Size = file.Length,
                            IsDir = false,
                            IsNew = file.IsNewAdd,
                            ItemModifyTime = file.ModificationTime,
                            ItemCreationTime = file.CreationTime,
                            TranferDbID = file.TransferDbId,
                            FileStoreDbID = file.dbId
                        };
                        resultlst.Add(tfi);
                    }
                }

            }
            catch (Exception e)
            {
                LogHelper.DefaultLogger.Error("GetNextTransferItems Exception", e);
            }
            return resultlst;

        }

        /// <summary>
        /// 是否读取结束
        /// </summary>
        public bool IsReadEnd
        {
            get
            {
                return _database.IsReadEnd;
            }
        }

        /// <summary>
        /// 获取输出的全部的 folder 列表
        /// </summary>
        /// <returns>folder 列表</returns>
        public IList<FolderInfo> GetAllJsonFolders()
        {
            var lst = new List<FolderInfo>();
            // Keys are lowercased paths and a parent's key is a prefix of its children's keys, so
            // parents come out before children ("c:", "c:\a", "c:\a\b"). Drive roots are included
            // although no directory record is queued for them.
            foreach (var item in this._dicFolderMap.OrderBy(i => i.Key))
            {
                lst.Add(item.Value);
            }

            return lst;
        }

        /// <summary>
        /// 获取指定的 folder 下文件信息列表
        /// </summary>
        /// <param name="jFolder">指定的 folder</param>
        /// <returns>文件信息列表，可能为 null</returns>
        public IList<IndexingFile> GetJsonFiles(FolderInfo jFolder)
        {
            // Reads from the database, so only flushed rows are found; call after InsertEnd for a
            // complete list.
            return _database.GetFilesById(jFolder.Id);
        }

        /// <summary>
        /// 获取指定文件夹路径中的信息，没有则创建
        /// </summary>
        /// <param name="folder">文件夹全路径</param>
        /// <returns>文件夹信息</returns>
        public FolderInfo GetAndCreateFolderInfo(string folder)
        {
            FolderInfo jfolder = null;
            // A drive root such as "C:\" equals its own path root, ignoring case, and is trimmed
            // to "C:" to match the key CreateFolderInfo uses for roots.
            if (string.Compare(Path.GetPathRoot(folder), folder, true) == 0)
            {
                folder = folder.TrimEnd(new char[] { '\\' });
            }

            // Keys are lowercase, so paths differing only in case share one FolderInfo, whose Name
            // keeps the casing of the first path seen.
            string lowfolder = folder.ToLower();
            if (!this._dicFolderMap.ContainsKey(lowfolder))
            {
                CreateFolderInfo(folder);
            }

            // Looked up again because CreateFolderInfo may not add this key; then null is
            // returned.
            if (this._dicFolderMap.ContainsKey(lowfolder))
            {
                jfolder = this._dicFolderMap[lowfolder];
            }
            return jfolder;
        }

        /// <summary>
        /// 创建 folder 对象
        /// </summary>
        /// <param name="folder">文件夹路径</param>
        /// <returns>创建的folder 对象</returns>
        private FolderInfo CreateFolder(string folder)
        {
            FolderInfo jfolder = new FolderInfo();
            jfolder.Name = folder;
            // Ids start at 1 and rise with each FolderInfo created, which leaves 0 free to mean
            // "no parent" in FolderDbId.
            jfolder.Id = this._folderIdIndex;
            this._folderIdIndex++;
            return jfolder;
        }

        /// <summary>
        /// 创建文件夹信息对象，如果有父文件夹则会创建父文件夹信息
        /// 只记录文件夹的路径
        /// 不创建folder占位文件
        /// </summary>
        /// <param name="folder">文件夹路径</param>
        public void CreateFolderInfo(string folder)
        {
            // "C:\" becomes "C:", the same form root keys use elsewhere.
            string parentRoot = Path.GetPathRoot(folder);
            parentRoot = parentRoot.TrimEnd(new char[] { '\\' });

            // A drive root gets a FolderInfo but no queued directory record.
            if (parentRoot == folder)
            {
                //添加磁盘盘符
                if (!this._dicFolderMap.ContainsKey(parentRoot.ToLower()))
                {
                    this._dicFolderMap.Add(parentRoot.ToLower(), CreateFolder(folder));
                }
            }
            else
            {
                // Worked case on an empty map: "C:\a\b" recurses to "C:\a", which recurses to "C:"
                // (id 1); "C:\a" then gets id 2 with a record whose FolderDbId is 1, and "C:\a\b"
                // gets id 3 with FolderDbId 2.
                string parentPath = Path.GetDirectoryName(folder);
                if (Path.GetPathRoot(parentPath) == parentPath)
                {
                    parentPath = parentPath.TrimEnd(new char[] { '\\' });
                }
                string loweparentPath = parentPath.ToLower();
                FolderInfo parentJFolder = null;
                if (!this._dicFolderMap.ContainsKey(loweparentPath))
                {
                    // 父文件夹不存在则创建父文件夹
                    CreateFolderInfo(parentPath);
                }
                if (this._dicFolderMap.ContainsKey(loweparentPath))
                {
                    // 父文件夹存在 则获取父文件夹信息
                    parentJFolder = this._dicFolderMap[loweparentPath];
                }
                // 现创建存储对象
                FolderInfo jfolder = CreateFolder(folder);
                // The guard keeps an existing entry, and its id, if the key is already present.
                if (!this._dicFolderMap.ContainsKey(folder.ToLower()))
                {
                    this._dicFolderMap.Add(folder.ToLower(), jfolder);
                }

                // 创建 folders 中的文件夹记录
                IndexingFile indexingFile = new JobIndexingFile(folder, System.IO.FileAttributes.Directory, 0, DateTime.MinValue, DateTime.MinValue)
                {
                    IsNewAdd = false,
                    IsChanged = false,
                    TargetID = string.Empty,
                    TransferDbId = 0,
                    FolderDbId = (parentJFolder == null) ? 0 : parentJFolder.Id,
                    CRC = 0,
                    JsonData = "[]",
                };
                // Queued in the folder buffer and written alongside the file buffer by FlashCache.
                _unflushedFolderFormatFiles.Add(indexingFile);
            }
        }

        /// <summary>
        /// 更新指定本地文件的Json 信息
        /// </summary>
        /// <param name="dicTransferInfos">传输数据</param>
        /// <returns>数据库操作是否成功</returns>
        public bool UpdateJsonData(Dictionary<long, SimpleTransferFile> dicTransferInfos)
        {
            // After Close, this returns true without touching the database and leaves LastError
            // unchanged.
            SqliteError error = SqliteError.SQLITE_OK;
            if (_database != null)
            {
                error = _database.UpdateJsonData(dicTransferInfos);
                _lastError = error;
            }

            return error == SqliteError.SQLITE_OK;
        }
    }
}
