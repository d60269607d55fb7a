/*
 * Runs one sync pass to a local disk: it first deletes the items in the delete list, then copies
 * the items in the transfer list, reporting each through SyncCallback. Start blocks the caller
 * until a thread-pool task finishes the pass. Stop sets the shared cancel flag, which both phases
 * test before each item. Each list is split into folders and files; deletions handle files first,
 * and copies handle folders first.
 */
using BackItUp.NLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utilities.Extensions;

namespace NorveTor.Transfer
{
    public class TransferToHDDForMSSync : TransferToHDDForSync
    {
        //To handle sync deleting
        IList<TransferItem> _itemsToDeleteList = null;
        public TransferToHDDForMSSync(IList<TransferItem> transferList, IList<TransferItem> itemsToDeleteList, ITransferCallback transferCallback)
             : base(transferList, transferCallback)
        {
            this._itemsToDeleteList = itemsToDeleteList;
        }
 

        public override bool Start()
        {
            return StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Clears _isCancelled inside the task and sends the start event. Returns true once both
        /// phases end, including when a cancel stopped them early.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            var task = Task.Run(() =>
            {
                _isCancelled = false;
                SyncCallback(SyncEvent.SyncEvent_Start);
                DeleteItems();
                CopyItems();
                SyncCallback(SyncEvent.SyncEvent_End);

                return true;
            });

            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Appends source items to the caller's two lists by IsDir. GroupBy keeps source order
        /// within a group, so file A, folder B, file C give folders [B] and files [A, C].
        /// </summary>
        private void GetGroupsByFolderOrFile(IList<TransferItem> source, ref IList<TransferItem> dirList, ref IList<TransferItem> fileList)
        {
            IList<TransferItem> innerDirList = dirList;
            IList<TransferItem> innerFileList = fileList;

            var groups = source.GroupBy(transferItem => transferItem.IsDir);
            foreach (var group in groups)
            {
                if(group.Key == true)
                    group.ToList().ForEach(item => innerDirList.Add(item));
                else
                    group.ToList().ForEach(item => innerFileList.Add(item));
            }
        }
        /// <summary>
        /// Files are removed before folders, and each list is walked from last to first. The loops
        /// index the grouped lists, so removing items from _itemsToDeleteList does not shift them.
        /// </summary>
        private void DeleteItems()
        {
            //To handle sync deleting
            IList<TransferItem> pushDirList = new List<TransferItem>();
            IList<TransferItem> pushFileList = new List<TransferItem>();
            GetGroupsByFolderOrFile(_itemsToDeleteList, ref pushDirList, ref pushFileList);

            //Step 1: Delete files in pull list
            for (int i = pushFileList.Count - 1; i >= 0; i--)
            {
                if (_isCancelled == true) return;

                HandleDeleteOneItem(pushFileList[i]);
            }

            //Step 2: Delete directories in pull list
            for (int i = pushDirList.Count - 1; i >= 0; i--)
            {
                if (_isCancelled == true) return;

                HandleDeleteOneItem(pushDirList[i]);
            }
        }

        /// <summary>
        /// Folders are created before files are copied, and each list is walked from last to first.
        /// A cancel stops the pass before the next item.
        /// </summary>
        private void CopyItems()
        {
            IList<TransferItem> pullDirList = new List<TransferItem>();
            IList<TransferItem> pullFileList = new List<TransferItem>();
            GetGroupsByFolderOrFile(_transferList, ref pullDirList, ref pullFileList);

            //Step 1: Copy directories in pull list
            for (int i = pullDirList.Count - 1; i >= 0; i--)
            {
                if (_isCancelled == true) return;

                HandleCopyOneItem(pullDirList[i]);
            }

            //Step 2: Copy files in pull list
            for (int i = pullFileList.Count - 1; i >= 0; i--)
            {
                if (_isCancelled == true) return;

                HandleCopyOneItem(pullFileList[i]);
            }
        }

        /// <summary>
        /// Sends start, a progress event with null progress, and end for one deletion. A null item
        /// is skipped without any event.
        /// </summary>
        private void HandleDeleteOneItem(TransferItem transferItem)
        {
            if (transferItem.IsNull()) return;

            TransferProgress transferProgress = null;
            TransferResult tfResult = null;

            SyncCallback(SyncEvent.SyncEvent_ItemStart, transferItem);

            try
            {
                if (transferItem.IsDir)
                {
                    Utilities.Common.FileSystemHelper.DeleteFolder(transferItem.PathFrom);

                }
                else
                {
                    // A file that no longer exists counts as a successful delete.
                    if(Alphaleonis.Win32.Filesystem.File.Exists(transferItem.PathFrom))
                    {
                        Alphaleonis.Win32.Filesystem.File.Delete(transferItem.PathFrom);
                    }
                }
                SyncCallback(SyncEvent.SyncEvent_ItemProgress, transferItem, transferProgress);
            }
            catch (Exception ex)
            {
                //Mute
                tfResult = new TransferResult(false, TransferError.LocalError, ex);
            }
            finally
            {
                // A caught exception becomes a failed LocalError result instead of being rethrown.
                // The end event is still sent and the item leaves the delete list, so one failure
                // does not end the pass.
                if (tfResult == null)
                    tfResult = new TransferResult(true, TransferError.Ok, null);

                tfResult.ActionType = TransferActionType.Delete;
                SyncCallback(SyncEvent.SyncEvent_ItemEnd, transferItem, null, tfResult);
                _itemsToDeleteList.Remove(transferItem);
            }
        }
        private void HandleCopyOneItem(TransferItem transferItem)
        {
            if (transferItem.IsNull()) return;

            TransferProgress transferProgress = null;
            TransferResult tfResult = null;

            SyncCallback(SyncEvent.SyncEvent_ItemStart, transferItem);

            try
            {
                string ParentDir = string.Empty;
                if (transferItem.IsDir)
                {
                    // Trailing backslashes are dropped before the folder is created, so C:\A\B\
                    // becomes C:\A\B.
                    ParentDir = transferItem.PathTo.TrimEnd(new[] { '\\' });
                    if (!Alphaleonis.Win32.Filesystem.Directory.Exists(ParentDir))
                    {
                        Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(ParentDir);
                    }
                }
                else
                {
                    // For a file, only its parent folder is created, and the copy then overwrites
                    // any existing target.
                    ParentDir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(transferItem.PathTo);
                    if (!Alphaleonis.Win32.Filesystem.Directory.Exists(ParentDir))
                    {
                        Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(ParentDir);
                    }

                    Alphaleonis.Win32.Filesystem.File.Copy(transferItem.PathFrom, transferItem.PathTo, true);
                }

                SyncCallback(SyncEvent.SyncEvent_ItemProgress, transferItem, transferProgress);
                
            }
            catch (Exception ex)
            {
                //Mute
                tfResult = new TransferResult(false, TransferError.LocalError, ex);
            }
            finally
            {
                // As with deletions, an error becomes a failed LocalError result and the end event
                // is always sent. Here the result is tagged as Copy.
                if (tfResult == null)
                    tfResult = new TransferResult(true, TransferError.Ok, null);
                tfResult.ActionType = TransferActionType.Copy;
                SyncCallback(SyncEvent.SyncEvent_ItemEnd, transferItem, null, tfResult);
                _itemsToDeleteList.Remove(transferItem);
            }
        }
    }
}
