/*
 * Restores items from the cloud restore root to local folders, one TransferItem per call. Each
 * call first resolves the cloud file, either from the item's CustomData or by an async lookup. For
 * a file it then asks the transfer callback how to treat an existing local file and downloads it.
 * For a folder it creates the local folder and queues the children as new items, each carrying its
 * cloud file in CustomData. Async cloud calls become blocking waits by polling a wait handle every
 * sleepTime until the callback fires or the machine stops. The outcome is gathered in a
 * CloudServiceEventArgs that GetResultFrom turns into the returned result.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorveTor.Cloud;
using NorveTor.Native;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using BackItUp.Network.Common;
using Utilities.Common;

namespace NorveTor.Transfer
{
    internal class TransferFromOnlineMachine : TransferOnlineMachine
    {
        private const string LOG_TAG = "TransferFromOnlineMachine";
        private const string MachineName = "TransferFromOnlineMachine";
        /// <summary>
        /// Used for the IOException thrown when a target escapes its folder, and as the message of
        /// the wrapped error when any exception reaches the catch in TransferItem.
        /// </summary>
        private const string errorTransferFileFailure = "Can't transfer file";
        /// <summary>
        /// Separator that CombineCloudPath places between a cloud parent path and a child name.
        /// </summary>
        private const string httpSplitor = "/";
        #region Constructors
        public TransferFromOnlineMachine(
            IMyCloud cloud,
            int parallelCount,
            ITransferCallback callback)
            : base(cloud, parallelCount, callback, "TransferFromOnlineMachine", MachineName)
        {
        }
        #endregion

        /// <summary>
        /// Returns a cancelled result at once when stopped. Otherwise every exception inside is
        /// caught, logged and turned into a failed result, so one item's failure never escapes to
        /// the caller. If the restore root is null or the file can't be resolved, eventArgs keeps
        /// what it holds, which is null or the lookup's failure, and GetResultFrom receives that.
        /// </summary>
        protected override TransferResult TransferItem(TransferItem current)
        {
            TransferResult transferResult = null;
            if (isStopped)
            {
                transferResult = new TransferResult(false, TransferError.Cancelled);
            }
            else
            {
                CloudServiceEventArgs eventArgs = null;
                try
                {
                    ICloudFolder root = CloudService.RestoreRoot;
                    if (null != root)
                    {
                        #region get the cloud item for transfer
                        ICloudFile file = null;
                        // Children queued by GetChildren carry their cloud file here, which skips
                        // a network lookup; other items fall back to GetFile by CloudId.
                        CloudTransferItem cloudItem = current.CustomData as CloudTransferItem;
                        if (null != cloudItem)
                        {
                            file = cloudItem.File;
                        }
                        if (null == file)
                        {
                            file = GetFile(root, current, ref eventArgs);
                            if (null != file)
                            {
                                // Name, size and kind are taken from the cloud, so the local path,
                                // the conflict item and the child list all use the cloud's values.
                                current.IsDir = file.IsDir;
                                current.Name = file.Name;
                                current.Size = file.Size;
                            }
                        }
                        #endregion
                        if (!IsStopped && null != file)
                        {
                            // Cloud-side description of the item, with the cloud's id and times,
                            // handed to the conflict callback.
                            TransferItem onlineTransferItem = new TransferItem()
                            {
                                PathFrom = current.PathFrom,
                                CloudId = file.CloudId,
                                Name = file.Name,
                                Size = file.Size,
                                IsDir = file.IsDir,
                                ItemModifyTime = file.ModificationTime,
                                ItemCreationTime = file.CreationTime
                            };
                            // Replace is the default, so with no callback, and for folders, which
                            // never ask, the item is written.
                            FileConflictAction conflictAction = FileConflictAction.FCA_Replace;
                            // Folder names go through DecodeCloudPath with a trailing slash added;
                            // file names are used as they are.
                            string filePathTo = FileAPI.CombimePath(current.PathTo, file.IsDir ? CloudPathMapper.DecodeCloudPath(file.Name + "/") : file.Name);
                            LogHelper.UILogger.Debug("Restore File to: " + filePathTo);
                            // A name containing ".." or a rooted path could resolve outside
                            // PathTo; such a target throws, and the catch below turns that into a
                            // failed result.
                            if (!IsPathInsideFolder(current.PathTo, filePathTo))
                            {
                                throw new System.IO.IOException(errorTransferFileFailure + ": " + filePathTo);
                            }
                            TransferItem localTransferItem = null;
                            // Only files ask the callback about conflicts; an existing folder is
                            // simply reused.
                            if (!current.IsDir)
                            {
                                if (File.Exists(filePathTo))
                                {
                                    DateTime lastWrite = DateTime.Now;
                                    DateTime lastCraete = DateTime.Now;
                                    FileAPI.GetFileTime(filePathTo, ref lastCraete, ref lastWrite);
                                    localTransferItem = new TransferItem()
                                    {
                                        CloudId = current.CloudId,
                                        PathTo = current.PathTo,
                                        Name = current.Name,
                                        Size = FileAPI.GetFileSize(filePathTo),
                                        IsDir = file.IsDir,
                                        ItemCreationTime = lastCraete,
                                        ItemModifyTime = lastWrite
                                    };
                                }
                                else
                                {
                                    localTransferItem = current;
                                }
                                if (null != transferCallback)
                                {
                                    conflictAction = transferCallback.OnItemTransferHandleConflict(onlineTransferItem, localTransferItem);
                                }
                            }
                            // FCA_Cancel and any other answer fall through: nothing is written and
                            // eventArgs keeps its earlier value.
                            if (conflictAction == FileConflictAction.FCA_Replace || conflictAction == FileConflictAction.FCA_ReplaceAll)
                            {
                                if (!file.IsDir)
                                {
                                    if (localTransferItem != null)
                                    {
                                        // The target is rebuilt from the local item's name, so if
                                        // the conflict callback renames that item the download
                                        // goes to the new name; the new path is checked again for
                                        // the same reason as above.
                                        filePathTo = FileAPI.CombimePath(current.PathTo, localTransferItem.Name);
                                        if (!IsPathInsideFolder(current.PathTo, filePathTo))
                                        {
                                            throw new System.IO.IOException(errorTransferFileFailure + ": " + filePathTo);
                                        }
                                    }
                                    // Cleared so GetFile's success is not reported when the
                                    // download leaves no result, as when it is stopped before
                                    // finishing.
                                    eventArgs = null;
                                    if (IsFreeDiskSpaceEnough(file.Size, Path.GetPathRoot(filePathTo)))
                                    {
                                        DownloadFile(file, current, filePathTo, ref eventArgs);
                                    }
                                    else
                                    {
                                        var e = FileAPI.GetDiskFullException();
                                        eventArgs = new CloudServiceEventArgs(false, false, new CloudServiceException(e, e.Message, "Disc is not enough"));
                                    }
                                }
                                else
                                {
                                    // The folder is created before listing so it exists even when
                                    // empty, and its children are queued with it as their PathTo.
                                    FileAPI.CreateDirectory(filePathTo);
                                    IList<TransferItem> addedItem = GetChildren(file as ICloudFolder, current, filePathTo, ref eventArgs);
                                    // A null list means the listing failed or was stopped;
                                    // eventArgs then holds what the last page returned.
                                    if (null != addedItem)
                                    {
                                        if (addedItem.Any())
                                        {
                                            AddTransferItems(addedItem);
                                        }
                                        // Only folder items add new items, so once the list holds
                                        // no folder the work is final and
                                        // IsStopWhenAllItemTransferred is raised.
                                        if (!HasFolderInTransferList())
                                        {
                                            IsStopWhenAllItemTransferred = true;
                                        }
                                    }
                                }
                            }
                            else if (conflictAction == FileConflictAction.FCA_NotReplace)
                            {
                                // Keeping the local file counts as a success that did no transfer.
                                eventArgs = new CloudServiceEventArgs(true, false);
                            }
                            // A stop during any step overrides the outcome, so a partly done item
                            // is reported with the (false, true) arguments instead of its own
                            // result.
                            if (IsStopped)
                            {
                                eventArgs = new CloudServiceEventArgs(false, true);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.OnlineLogger.Error("Transfer item failed, " + e.ToString());
                    eventArgs = new CloudServiceEventArgs(false, false, new CloudServiceException(e, errorTransferFileFailure, errorTransferFileFailure));
                }
                transferResult = GetResultFrom(eventArgs);
            }
            return transferResult;
        }

        /// <summary>
        /// Resolves current.CloudId to a cloud file. The storage root id returns root itself and
        /// leaves eventArgs untouched. Otherwise the async lookup is awaited by polling. If the
        /// machine stops before the callback runs, both the file and eventArgs come back null; if
        /// the lookup fails, the file is null and eventArgs holds the failure.
        /// </summary>
        private ICloudFile GetFile(
            ICloudFolder root,
            TransferItem current,
            ref CloudServiceEventArgs eventArgs)
        {
            if (current.CloudId.IsEllemexStorageRootId())
            {
                return root;
            }
            ICloudFile file = null;
            CloudServiceEventArgs eArgs = null;
            using (ManualResetEvent waitEvent = new ManualResetEvent(false))
            {
                Action<CloudServiceWithDataEventArgs<ICloudFile>> cb = (e) =>
                {
                    eArgs = e;
                    if (e.IsSucceeded)
                    {
                        file = e.Data;
                    }
                    // The wait may already have ended through a stop, and the using block may have
                    // disposed the event before this callback runs, so the late Set is swallowed.
                    try
                    {
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };
                root.GetItemAsync(current.CloudId, cb);
                while (!IsStopped && !waitEvent.WaitOne(sleepTime)) ;
                eventArgs = eArgs;
            }
            return file;
        }

        /// <summary>
        /// Downloads file to fileLocalPath and reports through eventArgs. Polling ends on
        /// completion, on a stop or on a progress exception. A stop with no completion cancels the
        /// download and leaves eventArgs null. A progress exception cancels and is rethrown:
        /// IOException and UnauthorizedAccessException become failed args here, and other types
        /// reach TransferItem's catch. On every exit the handlers are removed and the file is
        /// disposed.
        /// </summary>
        private void DownloadFile(
            ICloudFile file,
            TransferItem current,
            string fileLocalPath,
            ref CloudServiceEventArgs eventArgs)
        {
            CloudServiceEventArgs eArgs = null;
            using (ManualResetEvent waitEvent = new ManualResetEvent(false))
            {
                Exception progressEx = null;
                #region call back for download
                EventHandler<CloudServiceEventArgs> onFileDownloaded = (s, e) =>
                {
                    eArgs = e;
                    try
                    {
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };

                EventHandler<CloudServiceProgressEventArgs> onFileProgress =
                (s, e) =>
                {
                    // A progress report carrying an exception is saved for the wait loop instead
                    // of being thrown inside the event handler.
                    if (null != e.Exception)
                    {
                        progressEx = e.Exception;
                        return;
                    }
                    if (null != transferCallback)
                    {
                        TransferProgress progress = new TransferProgress(e.Progress, e.Total);
                        transferCallback.OnItemTransferProgress(current, progress);
                    }
                };
                #endregion
                file.FileDownloaded += onFileDownloaded;
                file.FileDownloadingProgress += onFileProgress;
                try
                {
                    // The parent folder is created so a target under a folder that doesn't exist
                    // yet can be written.
                    string directory = FileAPI.GetDirectoryName(fileLocalPath);
                    if (directory != null)
                    {
                        FileAPI.CreateDirectory(directory);
                    }
                    object context = file.DownloadFileAsync(fileLocalPath);
                    while (!IsStopped && !waitEvent.WaitOne(sleepTime))
                    {
                        if (null != progressEx)
                        {
                            break;
                        }
                    }
                    if (IsStopped && null == eArgs)
                    {
                        file.CancelDownloadFile(context);
                    }
                    else if (null != progressEx)
                    {
                        file.CancelDownloadFile(context);
                        throw progressEx;
                    }
                    else
                    {
                        if (null != eArgs && eArgs.IsSucceeded)
                        {
                            file.Close();
                            FileAPI.SetFileTime(fileLocalPath, file.ModificationTime, file.CreationTime);
                        }
                    }
                }
                catch (System.IO.IOException e)
                {
                    LogHelper.OnlineLogger.Error("Can't download file, since " + e.ToString());
                    eArgs = new CloudServiceEventArgs(false, false, new CloudServiceException(e, e.Message, "Can't download file since IO exception"));
                }
                catch (UnauthorizedAccessException e)
                {
                    LogHelper.OnlineLogger.Error("Can't download file, since " + e.ToString());
                    eArgs = new CloudServiceEventArgs(false, false, new CloudServiceException(e, e.Message, "Can't download file since UnauthorizedAccess exception"));
                }
                finally
                {
                    // Assigned in finally so the caller's eventArgs is set on every exit,
                    // including one through an exception.
                    eventArgs = eArgs;
                    file.FileDownloaded -= onFileDownloaded;
                    file.FileDownloadingProgress -= onFileProgress;
                    file.Dispose();
                }
            }
        }
        /// <summary>
        /// Lists folder's children page by page into new TransferItems, each with localPathTo as
        /// PathTo and its cloud file in CustomData. Paging goes on while a successful page returns
        /// a next entry. A failed or unanswered page makes the result null and drops the pages
        /// already read. A stop between pages ends the loop and returns the pages read so far.
        /// </summary>
        private IList<TransferItem> GetChildren(
            ICloudFolder folder,
            TransferItem current,
            string localPathTo,
            ref CloudServiceEventArgs eventArgs)
        {
            List<TransferItem> newTransferItems = null;
            IPagingEntry nextPage = null;
            // An AutoResetEvent resets itself after each wait, so one handle serves every page.
            using (AutoResetEvent childernWaiter = new AutoResetEvent(false))
            {
                while (!isStopped)
                {
                    CloudServiceWithDataEventArgs<ChildrenParameters> eArgs = null;
                    // Each page gets its own eArgs variable, so a callback from an earlier page
                    // cannot overwrite this page's eArgs.
                    Action<CloudServiceWithDataEventArgs<ChildrenParameters>> cb = (e) =>
                    {
                        eArgs = e;
                        // The next-page entry is saved before the loop is woken to read it; a
                        // null entry marks the last page.
                        if (e.IsSucceeded && e.Data != null)
                        {
                            nextPage = e.Data.NextPagingEntry;
                        }
                        try
                        {
                            childernWaiter.Set();
                        }
                        catch (ObjectDisposedException) { }
                    };
                    folder.GetChildrenAsync(cb, nextPage);
                    while (!IsStopped && !childernWaiter.WaitOne(sleepTime)) ;
                    eventArgs = eArgs;
                    if (null != eventArgs && eventArgs.IsSucceeded)
                    {
                        if (null == newTransferItems)
                        {
                            // Capacity is taken from the first page's TotalCount.
                            newTransferItems = new List<TransferItem>(eArgs.Data.TotalCount);
                        }
                        newTransferItems.AddRange(
                            eArgs.Data.Children.Select(
                            cf => new TransferItem()
                            {
                                PathFrom = CombineCloudPath(current.PathFrom, cf.Name),
                                PathTo = localPathTo,
                                CloudId = cf.CloudId,
                                Name = cf.Name,
                                Size = cf.Size,
                                IsDir = cf.IsDir,
                                CustomData = new CloudTransferItem()
                                {
                                    File = cf
                                }
                            }
                            ));
                        if (null != nextPage)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        newTransferItems = null;
                    }
                    break;
                }
            }
            return newTransferItems;
        }

        /// <summary>
        /// Resolves both paths to full form and compares them case-insensitively: the path must
        /// equal the base or start with the base plus a separator. With base C:\Restore,
        /// C:\Restore\a is inside. C:\Restore\..\x resolves to C:\x and is not, and C:\RestoreOld\a
        /// fails because the separator is required. An empty base means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, fullBase, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins with exactly one "/": "/a/" or "/a" with "b" both give "/a/b".
        /// </summary>
        private string CombineCloudPath(string parent, string name)
        {
            if (parent.EndsWith(httpSplitor))
            {
                return parent + name;
            }
            return parent + httpSplitor + name;
        }

        /// <summary>
        /// Returns false only when a drive whose name starts with rootPath is found and has less
        /// free space than requested. No match, or an access or IO error while reading drives,
        /// returns true so the download goes ahead. For a target D:\x\f.bin the root is D:\, which
        /// matches drive D:\.
        /// </summary>
        private bool IsFreeDiskSpaceEnough(long requestSpace, string rootPath)
        {
            try
            {
                DriveInfo drive = DriveInfo.GetDrives()
                    .FirstOrDefault(d => d.Name.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase));

                if (null != drive && drive.AvailableFreeSpace < requestSpace)
                {
                    return false;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHelper.OnlineLogger.ErrorFormat("Can't check free disc size " + ex.ToString());
            }
            catch (System.IO.IOException ex)
            {
                LogHelper.OnlineLogger.ErrorFormat("Can't check free disc size " + ex.ToString());
            }
            return true;
        }
    }
}
