/*
 * Copies each file listed by a file store into a target root folder on one background thread,
 * reporting every file through the transfer callback. The thread pulls items in batches of up to
 * 1000 and maps each source path to a target path that keeps sources from different volumes or
 * hosts apart. It then removes any earlier copy and copies the file. A file larger than 4 GiB that
 * goes to a FAT32 volume is split into numbered parts. The run ends when the store runs out of
 * files or the transfer is cancelled.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using NorveTor.Runner;
using DeviceManage.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Utilities.Common;
using File = Alphaleonis.Win32.Filesystem.File;

namespace NorveTor.Transfer
{
    public class TransferToHDDForCopyBackup : TransferTo
    {
        #region private variables
        /// <summary>
        /// Batch read in
        /// </summary>
        const int BATCH_INSERT_COUNT = 1000;
        /// <summary>
        /// Buffer of items read from the store; GetOneFile refills it only once it is empty.
        /// </summary>
        private IList<TransferItem> _items = new List<TransferItem>();
        private string _rootFolder;

        static ILog _logger = LogManager.GetLogger("CopyBackup");
        private const string LOG_TAG = "CopyBackup";
        /// <summary>
        /// Filled in Start before the copy thread begins. GetUniqueTargetPath looks up volume
        /// properties in it by the lowercased volume root.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> logicalDisks;
        /// <summary>
        /// 2^32 bytes; larger files going to FAT32 are split at about this size.
        /// </summary>
        private const long SIZE_4GB = 4294967296;
        #endregion
        #region public method
        public TransferToHDDForCopyBackup(string targetRoot
            , IFileStore transferFileStore
            , ITransferCallback transferCallback)
            : base(transferFileStore, transferCallback)
        {
            _rootFolder = targetRoot;

        }//ctor
        public override bool Start()
        {
            // The disk map must be loaded before the thread starts, because GetUniqueTargetPath
            // reads it for every file.
            logicalDisks = LogicalDiskHelper.GetAllLogicalDisk();

            Thread oneThread = new Thread(this.CopyFileThreadProc);
            oneThread.Name = "Copy File Thread";
            oneThread.IsBackground = true;
            oneThread.Start();
            return true;
        }//
        public override bool Stop()
        {
            lock (this)
            {
                base.Stop();
            }
            return true;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Per-file failures reach only OnItemTransferEnd. The final OnTransferEnd result is built
        /// as a success whether the loop ended by cancellation or by running out of files.
        /// </summary>
        private void CopyFileThreadProc()
        {
            _transferCallback.OnTransferStart();
            _transferFileStore.GetItemsStart(true);

            TransferResult result;

            for (; ; )
            {
                if (_isCancelled)
                {
                    break;
                }
                TransferItem oneFile = GetOneFile();
                if (null == oneFile)
                {
                    break;
                }
                CopyOneFile(oneFile);

            }//for(;;)
            result = new TransferResult(true, TransferError.Ok, null);
            _transferCallback.OnTransferEnd(result);
        }//
        private void CopyOneFile(TransferItem item)
        {
            if (null == item)
            {
                return;
            }

            TransferResult transferResult = null;
            _transferCallback.OnItemTransferStart(item);
            // Any exception from path mapping, directory creation, deletion or copying is caught
            // and reported as a LocalError for this file, so one bad file does not end the thread.
            try
            {
                item.PathTo = GetUniqueTargetPath(item);
                string dirPathTo = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(item.PathTo);
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(dirPathTo))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(dirPathTo);
                }

                // Removing the old file and its split parts first keeps the parts of an earlier,
                // larger copy from mixing with the new one.
                CheckAndDeleteFile(item.PathTo);


                // FAT32 cannot hold a file of 4 GiB or more, so only this combination is split;
                // the same large file goes whole to any other file system.
                if ((item.Size > SIZE_4GB) &&
                    Utility.IsFAT32Volume(dirPathTo))
                {
                    SplitFileCopy(item);
                }
                else
                {
                    NormalFileCopy(item);
                }
                // A cancel during the copy is reported as Cancelled for this file, even though no
                // exception occurred.
                if (_isCancelled)
                {
                    transferResult = new TransferResult(false, TransferError.Cancelled, null);
                }
                else
                {
                    transferResult = new TransferResult(true, TransferError.Ok, null);
                }
            }
            catch (Exception e)
            {
                transferResult = new TransferResult(false, TransferError.LocalError, e);
            }
            _transferCallback.OnItemTransferEnd(item, transferResult);
           
        }

        private void NormalFileCopy(TransferItem item)
        {
            // Overwrites any existing target file.
            File.Copy(item.PathFrom, item.PathTo, true);
        }

        /// <summary>
        /// split large file when it is larger than 4g
        /// </summary>
        /// <param name="item"></param>
        private void SplitFileCopy(TransferItem item)
        {
            // The first part keeps PathTo as its name. Later parts add .nbiu and a three-digit
            // index, so the second part is PathTo.nbiu001 and the third PathTo.nbiu002. With full
            // 16 KB reads, each part holds 262143 buffers, or 4294950912 bytes, before the next
            // part starts.
            List<string> splitFilenames = new List<string>();

            using (FileStream fs = File.Open(item.PathFrom, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long lengthSrc = fs.Length;

                int splitFileNumber = 0;

                Byte[] bytes = new Byte[16 * 1024];
                int bytesRead = 0;
                do
                {
                    // A cancel in the inner loop only leaves that loop; this check then ends the
                    // outer loop before another part is created.
                    if (_isCancelled)
                    {
                        break;
                    }
                    long fileLength = 0;
                    string splitFileName = item.PathTo;
                    if (splitFileNumber > 0)
                    {
                        splitFileName = string.Format("{0}.nbiu{1}", splitFileName, splitFileNumber.ToString("D3"));
                    }
                    splitFileNumber++;

                    splitFilenames.Add(splitFileName);
                    using (FileStream fsSingle = File.Open(splitFileName, FileMode.Create, FileAccess.ReadWrite))
                    {
                        while ((bytesRead = fs.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            fsSingle.Write(bytes, 0, bytesRead);
                            fileLength += bytesRead;
                            if (_isCancelled)
                            {
                                break;
                            }
                            // Writes use 16 KB buffers, and 4 GiB is an exact multiple of that
                            // size. Each part therefore stops one buffer short of 4 GiB, except the last.
                            if (fileLength + bytes.Length >= SIZE_4GB)
                            {
                                break;
                            }
                        }
                    }

                } while (fs.Position != lengthSrc);




            }

            // On cancel, every part created so far is deleted; otherwise each part gets the source
            // item's creation and write times.
            if (_isCancelled)
            {
                foreach (string oneFilePath in splitFilenames)
                {
                    File.Delete(oneFilePath);
                }
            }
            else
            {
                //modify time for all splited files
                foreach (string oneFilePath in splitFilenames)
                {
                    if (File.Exists(oneFilePath))
                    {
                        File.SetCreationTimeUtc(oneFilePath, item.ItemCreationTime);
                        File.SetLastWriteTimeUtc(oneFilePath, item.ItemModifyTime);
                    }
                }
            }
        }//

        /// <summary>
        /// Returns null only when the buffer is empty and the store is at its end or returns no
        /// items, and null ends the copy loop.
        /// </summary>
        private TransferItem GetOneFile()
        {
            TransferItem ret = null;
            if (0 == _items.Count && !_transferFileStore.IsReadEnd)
            {
                IList<TransferItem> coll = _transferFileStore.GetNextTransferItems(BATCH_INSERT_COUNT);
                if (null != coll && coll.Count > 0)
                {
                    foreach (TransferItem oneItem in coll)
                    {
                        _items.Add(oneItem);
                    }// foreach
                }//if
            }

            if (_items.Count > 0)
            {
                ret = _items[0];
                _items.RemoveAt(0);
            }


            return ret;
        }
        /// <summary>
        /// Resets the attributes to Normal before the delete, then removes every sibling that
        /// matches the name plus .nbiu*, which are the parts SplitFileCopy writes.
        /// </summary>
        private void CheckAndDeleteFile(string filePath)
        {
            string strFileDirecory = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(filePath);
            string strFileName = Alphaleonis.Win32.Filesystem.Path.GetFileName(filePath);

            if (Alphaleonis.Win32.Filesystem.File.Exists(filePath))
            {
                Alphaleonis.Win32.Filesystem.File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                Alphaleonis.Win32.Filesystem.File.Delete(filePath);
            }

            Alphaleonis.Win32.Filesystem.DirectoryInfo di = new Alphaleonis.Win32.Filesystem.DirectoryInfo(strFileDirecory);
            string fileSracrched = strFileName + ".nbiu*";
            Alphaleonis.Win32.Filesystem.FileInfo[] files = di.GetFiles(fileSracrched);
            if (files != null)
            {
                foreach (Alphaleonis.Win32.Filesystem.FileInfo oneFile in files)
                {
                    oneFile.Delete();
                }

            }
        }
        /// <summary>
        /// Builds root, then a volume folder, then the relative path. For a network source the
        /// folder id is the host name. For a local source it is the disk's ProviderName, or else
        /// its VolumeSerialNumber. Lookup errors are logged and fall back to the plain layout.
        /// </summary>
        private string GetUniqueTargetPath(TransferItem item)
        {
            string pathTo = string.Empty;
            string volNameOrNetworkIp = string.Empty;
            const string SPLITTER = "_@#@";

            //first convert path to local:\\path\file or networksrc@#@path\file
            string volumeName = Alphaleonis.Win32.Filesystem.Path.GetPathRoot(item.PathFrom);
            // The path below the volume root with leading separators removed, e.g. docs\a.txt for
            // D:\docs\a.txt.
            string pathchop = item.PathFrom.Substring(volumeName.Length).TrimStart('\\', '/');

            try
            {
                if (Utility.IsNetworkPath(item.PathFrom))
                {
                    volNameOrNetworkIp = Utility.GetHostNameFromNetworkPath(item.PathFrom);
                }
                else
                {
                    //implement file system path logic
                    string volumeLower = volumeName.ToLower();
                    if (logicalDisks.ContainsKey(volumeLower))
                    {
                        string volumeSerialNumber = string.Empty;
                        string providerName = string.Empty;
                        Dictionary<string, string> hashProperties = logicalDisks[volumeLower];
                        if (hashProperties.ContainsKey("VolumeSerialNumber"))
                        {
                            volumeSerialNumber = hashProperties["VolumeSerialNumber"];
                        }

                        if (hashProperties.ContainsKey("ProviderName"))
                        {
                            providerName = hashProperties["ProviderName"];
                        }
                        if (!string.IsNullOrEmpty(providerName))
                        {
                            volNameOrNetworkIp = providerName;
                        }
                        else
                        {
                            volNameOrNetworkIp = volumeSerialNumber;
                        }

                    }//if
                }
            }
            catch (Exception ee)
            {
                LogHelper.UILogger.Error("GetUniqueTargetPath Failed", ee);
            }


            if (string.IsNullOrEmpty(volNameOrNetworkIp))
            {
                string diskLetter = item.PathFrom.Replace(":", "").TrimStart('/', '\\');
                pathTo = Alphaleonis.Win32.Filesystem.Path.Combine(_rootFolder, diskLetter).Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            }
            else
            {
                // Invalid file-name characters are removed and the id is cut to 25 characters. The
                // volume root gets the same cleanup, so D:\ with id XYZ gives
                // root\D_@#@XYZ\docs\a.txt.
                volNameOrNetworkIp = string.Join(string.Empty, volNameOrNetworkIp.Split(Alphaleonis.Win32.Filesystem.Path.GetInvalidFileNameChars()));
                if (volNameOrNetworkIp.Length > 25)
                {
                    volNameOrNetworkIp = volNameOrNetworkIp.Substring(0, 25);
                }
                string folderName = string.Join(string.Empty, volumeName.Split(Alphaleonis.Win32.Filesystem.Path.GetInvalidFileNameChars()));
                folderName = folderName + SPLITTER + volNameOrNetworkIp;
                pathTo = Alphaleonis.Win32.Filesystem.Path.Combine(_rootFolder, folderName);
                pathTo = Alphaleonis.Win32.Filesystem.Path.Combine(pathTo, pathchop);
                pathTo = pathTo.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            }
            return pathTo;
        }


        #endregion//private methods
    }
}
