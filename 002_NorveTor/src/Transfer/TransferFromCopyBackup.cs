/*
 * Restores files from a copy-style backup folder on a background thread. RestoreCopyFileThreadProc
 * walks every selected path twice through IndexAllFiles and IndexFolder. The first pass only
 * counts files and bytes; the second maps each file with GetRestoreFilePath and copies it in
 * CopyOneFile, which reports each item to the transfer callback. Files split into parts with a
 * .nbiu suffix are detected by IsSplitFile and joined back by SplitFileCopy, and the parts are not
 * restored as separate items. Stop only sets _isCancelled, which the walk and the copy loops poll,
 * and isReplaceAll carries a replace-all answer from one conflict to later files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using BackItUp.NLogger;
using Alphaleonis.Win32.Filesystem;
using NorveTor.Native;
namespace NorveTor.Transfer
{
    public class TransferFromCopyBackup : TransferFrom
    {
        private const string LOG_TAG = "RestoreFromCopy";
        private static ILog _logger = LogManager.GetLogger(LOG_TAG);

        /// <summary>
        /// Each entry may be a folder or a single file; an entry that is neither is skipped.
        /// </summary>
        private IList<string> _selectFolderList;
        /// <summary>
        /// When null or empty, files go back to the drive or network host encoded in the backup
        /// path (see GetRestoreFilePath).
        /// </summary>
        private string _restoreToFolder;
        /// <summary>
        /// Its length is cut from the front of each source path before the volume part is read.
        /// </summary>
        private string _backupRootFolder;

        /// <summary>
        /// Set by Stop and polled by the worker thread; nothing in this class resets it, so an
        /// instance stays cancelled.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// Built during the counting pass and handed to OnTransferStart; sizes of .nbiu parts are
        /// added here as well.
        /// </summary>
        private long _totalFileSize;
        private int _totalFileCount;

        /// <summary>
        /// 4 * 1024 * 1024 is the int 4194304; multiplying by 1024L makes the result the long
        /// 4294967296, so the int range is not exceeded.
        /// </summary>
        private const long SIZE_4GB = 4 * 1024 * 1024 * 1024L; //4GB

        /// <summary>
        /// Separates the volume name from the rest of the top-level folder name, so "H_@#@" yields
        /// the volume "H".
        /// </summary>
        private static string[] drive_split_string = new string[] { "_@#@" };

        /// <summary>
        /// Set once the user answers ReplaceAll; after that, later conflicts overwrite without
        /// asking.
        /// </summary>
        private bool isReplaceAll;

        /// <summary>
        /// No transfer list goes to the base class, because the items are found by walking
        /// selectFolderList.
        /// </summary>
        public TransferFromCopyBackup(IList<string> selectFolderList, string restoreToFolder, string backupRootFolder, ITransferCallback transferCallback)
            : base(null, transferCallback)
        {
            _selectFolderList = selectFolderList;
            _restoreToFolder = restoreToFolder;
            _backupRootFolder = backupRootFolder;
        }

        public override bool Start()
        {
            _logger.Debug("TransferFromCopyBackup Start");

            // The thread is a background thread, so it does not keep the process alive. Start
            // returns true at once, and results arrive only through the callback.
            ThreadStart threadStart = new ThreadStart(RestoreCopyFileThreadProc);
            var thread = new Thread(threadStart) { Name = "Restore Copy File Thread", IsBackground = true };
            thread.Start();
            
            return true;
        }

        public override bool Stop()
        {
            _logger.Debug("TransferFromCopyBackup Stop");
            // Cancellation is cooperative: work stops at the next check, which comes between
            // folders, files, split parts or 16 KB chunks. A plain file copy that is already
            // running finishes first.
            _isCancelled = true;

            return true;
        }

        /// <summary>
        /// Counting first lets OnTransferStart report the final totals before any copying begins.
        /// OnTransferEnd reports success even after failed items, and UserAbort after a cancel.
        /// </summary>
        private void RestoreCopyFileThreadProc()
        {
            //step 1, index all files
            //Task1,Index all files
            IndexAllFiles(false);

            //step 2, transfer callback
            _transferCallback.OnTransferStart(_totalFileCount, _totalFileSize);

            //Task2,Do restore copy for all files
            IndexAllFiles(true);


            //step 2, finish transfer
            TransferResult finalResult = new TransferResult(true, TransferError.Ok, null);
            finalResult.ErrCode = _isCancelled ? NorveTor.Error.ErrorCode.UserAbort : NorveTor.Error.ErrorCode.ErrorOK;
            _transferCallback.OnTransferEnd(finalResult);
        }

        /// <summary>
        /// Visits the selected paths in order and skips the rest once cancelled; the return value
        /// of IndexFolder is not used.
        /// </summary>
        private void IndexAllFiles(bool isCopyProcess)
        {
            foreach (string path in _selectFolderList)
            {
                if (_isCancelled)
                {
                    return;
                }
                IndexFolder(path, isCopyProcess);
            }
        }

        //will index files size and count in this folder deeply
        private bool IndexFolder(string path, bool isCopyProcess)
        {
            // Folders are walked depth first, all subfolders before this folder's files. A path
            // that is neither a folder nor a file is ignored and still returns true.
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(path))
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(path);
                //DFS directory
                try
                {
                    // Exceptions while listing or walking subfolders are swallowed, so an
                    // unreadable folder drops out of both passes without an error.
                    var subDirs = directoryInfo.GetDirectories();
                    if (subDirs != null && subDirs.Length > 0)
                    {
                        foreach (var subDir in subDirs)
                        {
                            if (_isCancelled)
                            {
                                break;
                            }
                            IndexFolder(subDir.FullName, isCopyProcess);
                        }
                    }
                }
                catch
                {
                }

                // False is returned only here, when a cancel happened during the subfolder walk.
                if (_isCancelled)
                {
                    return false;
                }


                //DFS files
                try
                {
                    var allFiles = directoryInfo.GetFiles();
                    if (allFiles != null && allFiles.Length > 0)
                    {
                        foreach (var subFile in allFiles)
                        {
                            if (_isCancelled)
                            {
                                break;
                            }

                            // A part such as a.txt.nbiu001 has an extension starting with .nbiu.
                            // It is not an item of its own: only its size is added here, and it is
                            // copied later as part of its base file.
                            if (subFile.Extension.StartsWith(".nbiu"))
                            {
                                _totalFileSize += subFile.Length;
                                continue;
                            }


                            if (isCopyProcess)
                            {
                                //do copy job
                                TransferItem item = ToTransferItem(subFile);
                                // Copy failures are reported per item inside CopyOneFile and do
                                // not stop the walk.
                                CopyOneFile(item);
                            }
                            else
                            {
                                //only repeat index to index total files count and size
                                _totalFileCount++;
                                _totalFileSize += subFile.Length;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            else if (Alphaleonis.Win32.Filesystem.File.Exists(path))
            {
                // A single selected file takes this branch and is not checked for the .nbiu
                // extension.
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                if (isCopyProcess)
                {
                    //do copy job
                    TransferItem item = ToTransferItem(fileInfo);
                    CopyOneFile(item);
                }
                else
                {
                    //only repeat index to index total files count and size
                    _totalFileCount++;
                    _totalFileSize += fileInfo.Length;
                }
            }
            return true;
        }

        /// <summary>
        /// Works out the target path, announces the item, settles any conflict with an existing
        /// file, then copies a plain or split file. Any exception becomes a LocalError result.
        /// OnItemTransferEnd is called once per item, and the method always returns true.
        /// </summary>
        private bool CopyOneFile(TransferItem item)
        {
            item.PathTo = GetRestoreFilePath(item.PathFrom);

            TransferResult transferResult = null;
            _transferCallback.OnItemTransferStart(item);

            try
            {
                //make target file exist
                string targetFolder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(item.PathTo);
                // Missing folders on the target path are created so the copy has a place to write.
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(targetFolder))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(targetFolder);
                }

                bool isCopyOk = false;
                //process overwrite
                if (Alphaleonis.Win32.Filesystem.File.Exists(item.PathTo))
                {
                    // Once ReplaceAll has been chosen, existing files are overwritten without
                    // asking.
                    if (isReplaceAll)
                    {
                        isCopyOk = true;
                    }
                    else
                    {
                        // Describes the existing target so the callback can compare it with the
                        // incoming item; here PathFrom holds the target path.
                        Alphaleonis.Win32.Filesystem.FileInfo alreadyExistFile = new Alphaleonis.Win32.Filesystem.FileInfo(item.PathTo);
                        TransferItem alreadyExistItem = new TransferItem()
                        {
                            PathFrom = item.PathTo,
                            Size = alreadyExistFile.Length,
                            ItemCreationTime = alreadyExistFile.CreationTimeUtc,
                            ItemModifyTime = alreadyExistFile.LastWriteTimeUtc,
                        };

                        FileConflictAction action = _transferCallback.OnItemTransferHandleConflict(alreadyExistItem, item);

                        // Any other answer leaves the existing file as it is and copies nothing,
                        // yet the item still ends with an Ok result.
                        if (action == FileConflictAction.FCA_Replace || action == FileConflictAction.FCA_ReplaceAll)
                        {
                            isCopyOk = true;
                            if (action == FileConflictAction.FCA_ReplaceAll)
                            {
                                isReplaceAll = true;
                            }
                        }
                    }
                    if (isCopyOk && Alphaleonis.Win32.Filesystem.File.Exists(item.PathTo))
                    {
                        // Clearing the attributes first lets a read-only target be deleted.
                        Alphaleonis.Win32.Filesystem.File.SetAttributes(item.PathTo, System.IO.FileAttributes.Normal);
                        Alphaleonis.Win32.Filesystem.File.Delete(item.PathTo);
                    }
                }
                else
                {
                    isCopyOk = true;
                }

                if(isCopyOk)
                {
                    // A file counts as split when at least one file named <name>.nbiu* sits beside
                    // it.
                    if (IsSplitFile(item.PathFrom))
                    {
                        //copy and merge spilit file
                        SplitFileCopy(item);
                    }
                    else
                    {
                        //copy file to restore
                        NormalFileCopy(item);
                    }
                }

                // This line is also reached when the copy was skipped after a conflict answer.
                transferResult = new TransferResult(true, TransferError.Ok, null);

            }
            catch (Exception ex)
            {
                transferResult = new TransferResult(false, TransferError.LocalError, ex);
            }

            _transferCallback.OnItemTransferEnd(item, transferResult);

           
            return true;
        }

        /// <summary>
        /// Maps a backup path to its restore path. With root D:\Backup and file
        /// D:\Backup\H_@#@\Docs\a.txt, subPath is H_@#@\Docs\a.txt, root becomes H and subsubPath
        /// becomes Docs\a.txt. With no restore folder the result is H:\Docs\a.txt; with restore
        /// folder E:\Out it is E:\Out\H\Docs\a.txt.
        /// </summary>
        private string GetRestoreFilePath(string filePath)
        {
            string targetPath = string.Empty;
            // Only the lengths are compared: the leading characters are cut without checking that
            // they match _backupRootFolder.
            if (filePath.Length < _backupRootFolder.Length)
            {
                //this means filePath not under backupRootFolder
                return targetPath;
            }

           //strip off root path
            string subPath = filePath.Substring(_backupRootFolder.Length);
            if (subPath.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                subPath = subPath.Substring(1);
            }

            //right now, subpath equals like blow:
            // H_@#@\M64newM1E4A\Documents\111.txt
            int location = subPath.IndexOf(System.IO.Path.DirectorySeparatorChar);
            // A file directly under the backup root has no volume folder, so it gets an empty
            // target.
            if (location == -1)
            {
                return targetPath;
            }

            string root = subPath.Substring(0, location);
            string subsubPath = subPath.Substring(location+1);

            //strip off drive char
            string[] drives = root.Split(drive_split_string, StringSplitOptions.None);
            // Split always returns at least one element, so root becomes the text before the first
            // separator, or the whole name when there is no separator.
            if (drives != null && drives.Length > 0)
            {
                root = drives[0];
            }

            //if restore to nfs folder. """root is drive char""" else """root is net device name"""
            if (string.IsNullOrEmpty(_restoreToFolder))
            {
                //this means nfs no path choosed
                if (root.Length == 1)
                {
                    // A one-character root is taken as a drive letter, so H gives H:\.
                    targetPath = root + @":\";
                }
                else if (root.Length == 0)
                {
                    // An empty volume part is the root of a '/' path.
                    targetPath = System.IO.Path.DirectorySeparatorChar.ToString();
                }
                else
                {
                    // A longer root is taken as a network host, so server gives \\server.
                    targetPath = @"\\" + root;
                }
                targetPath = Alphaleonis.Win32.Filesystem.Path.Combine(targetPath, subsubPath);
            }
            else
            {
                // With a chosen destination, the volume name becomes a folder under it, which
                // keeps files from different volumes apart.
                targetPath = Alphaleonis.Win32.Filesystem.Path.Combine(_restoreToFolder, root);
                targetPath = Alphaleonis.Win32.Filesystem.Path.Combine(targetPath, subsubPath);
            }
            return targetPath;
        }

        /// <summary>
        /// File.Copy overwrites the target; any conflict was already settled in CopyOneFile.
        /// </summary>
        private void NormalFileCopy(TransferItem item)
        {
            //normal job
            //this is a very simple copy, totally the same as Alphaleonis.Win32.Filesystem.File.Copy
            Alphaleonis.Win32.Filesystem.File.Copy(item.PathFrom, item.PathTo, true);
        }

        /// <summary>
        /// Rebuilds a split file by appending its parts in order: the base file, then
        /// &lt;name&gt;.nbiu001, .nbiu002 and so on (idx formatted with D3). The join stops at the
        /// first name missing from the GetSplitFile list, so a gap ends it and any later parts are
        /// ignored.
        /// </summary>
        private void SplitFileCopy(TransferItem item)
        {
            IList<string> spiltFileList = GetSplitFile(item.PathFrom);
            // FileMode.Create truncates an existing target before the parts are appended.
            using (FileStream fs = Alphaleonis.Win32.Filesystem.File.Open(item.PathTo, System.IO.FileMode.Create, FileAccess.ReadWrite))
            {
                int idx = 0;
                bool finish = false;
                do
                {
                    string subFilePath = item.PathFrom;
                    if (idx > 0)
                    {
                        subFilePath = string.Format("{0}.nbiu{1}", subFilePath, idx.ToString("D3"));
                    }
                    idx++;

                    if (_isCancelled)
                    {
                        finish = true;
                        break;
                    }

                    if (!spiltFileList.Contains(subFilePath))
                    {
                        finish = true;
                        break;
                    }

                    using (FileStream fsRead = Alphaleonis.Win32.Filesystem.File.Open(subFilePath,System.IO.FileMode.Open,System.IO.FileAccess.Read,FileShare.Read))
                    {
                        // Parts are streamed in 16 KB chunks, and cancel is checked after each
                        // chunk is written.
                        byte[] buffer = new byte[16 * 1024];
                        int sizeRead = 0;
                        while ((sizeRead = fsRead.Read(buffer, 0, 16 * 1024)) > 0)
                        {
                            fs.Write(buffer, 0, sizeRead);
                            if (_isCancelled)
                            {
                                finish = true;
                                break;
                            }
                        }
                    }
                } while (!finish);
            }

            // A cancelled join deletes the partial target. Otherwise the base file's UTC creation
            // and write times, taken in ToTransferItem, are set on the result.
            if (_isCancelled)
            {
                //delete copy file
                Alphaleonis.Win32.Filesystem.File.Delete(item.PathTo);
                return;
            }
            else
            {
                //set file time to origin file
                if (Alphaleonis.Win32.Filesystem.File.Exists(item.PathTo))
                {
                    Alphaleonis.Win32.Filesystem.File.SetCreationTimeUtc(item.PathTo, item.ItemCreationTime);
                    Alphaleonis.Win32.Filesystem.File.SetLastWriteTimeUtc(item.PathTo, item.ItemModifyTime);
                }
            }
        }

        private TransferItem ToTransferItem(Alphaleonis.Win32.Filesystem.FileInfo fInfo)
        {
            TransferItem item = new TransferItem()
            {
                PathFrom = fInfo.FullName,
                Size = fInfo.Length,
                ItemCreationTime = fInfo.CreationTimeUtc,
                ItemModifyTime = fInfo.LastWriteTimeUtc,
                Name = Alphaleonis.Win32.Filesystem.Path.GetFileName(fInfo.FullName),
            };

            //if this file is a split file, add the size of all its parts
            if (item.Size >= SIZE_4GB)
            {
                item.Size = GetSplitFileSize(fInfo.FullName);
            }

            return item;
        }

        private long GetSplitFileSize(string filePath)
        {
            long splitFileSize = 0;
            string fileFolder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(filePath);
            string fileName = Alphaleonis.Win32.Filesystem.Path.GetFileName(filePath);

            //get itself
            if (Alphaleonis.Win32.Filesystem.File.Exists(filePath))
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(filePath);
                splitFileSize += fileInfo.Length;
            }

            //get sub file
            Alphaleonis.Win32.Filesystem.DirectoryInfo dirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(fileFolder);
            // The wildcard matches part names such as a.txt.nbiu001 but not the base file, so the
            // base is counted only once.
            string subFileNamePattern = fileName + ".nbiu*";
            Alphaleonis.Win32.Filesystem.FileInfo[] spiltFileList = dirInfo.GetFiles(subFileNamePattern);
            if (spiltFileList != null && spiltFileList.Length > 0)
            {
                foreach (var subFile in spiltFileList)
                {
                    splitFileSize += subFile.Length;
                }
            }

            return splitFileSize;
        }

        /// <summary>
        /// Checks only that at least one part exists; the part numbering is not checked.
        /// </summary>
        private bool IsSplitFile(string filePath)
        {
            bool hasSpiltFile = false;
            string fileFolder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(filePath);
            string fileName = Alphaleonis.Win32.Filesystem.Path.GetFileName(filePath);
            Alphaleonis.Win32.Filesystem.DirectoryInfo dirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(fileFolder);
            string subFileNamePattern = fileName + ".nbiu*";
            Alphaleonis.Win32.Filesystem.FileInfo[] spiltFileList = dirInfo.GetFiles(subFileNamePattern);
            if (spiltFileList != null && spiltFileList.Length > 0)
            {
                hasSpiltFile = true;
            }
            return hasSpiltFile;
        }

        private IList<string> GetSplitFile(string filePath)
        {
            IList<string> retSpiltFile = new List<string>();
            string fileFolder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(filePath);
            string fileName = Alphaleonis.Win32.Filesystem.Path.GetFileName(filePath);

            // The base file comes first, followed by every matching part. SplitFileCopy uses the
            // list only for membership checks, so the order does not matter.
            if (Alphaleonis.Win32.Filesystem.File.Exists(filePath))
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(filePath);
                retSpiltFile.Add(filePath);
            }

            //get sub file
            Alphaleonis.Win32.Filesystem.DirectoryInfo dirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(fileFolder);
            string subFileNamePattern = fileName + ".nbiu*";
            Alphaleonis.Win32.Filesystem.FileInfo[] spiltFileList = dirInfo.GetFiles(subFileNamePattern);
            if (spiltFileList != null && spiltFileList.Length > 0)
            {
                foreach (var subFile in spiltFileList)
                {
                    retSpiltFile.Add(subFile.FullName);
                }
            }

            return retSpiltFile;
        }
    }
}
