/*
 * Restores a WebDAV folder tree to local disk. TransferFromWebDav builds or reuses a WebDAV cloud
 * for the restore job, hands the item list to TransferFromWebDavMachine, and forwards Start, Stop
 * and the error controls to it. The machine handles each queued item by first listing it on the
 * server, which fills in the item's own details and queues each child not already waiting, so
 * folders expand as the queue is worked. It then maps the remote path under the cloud root to a
 * local path below the item's PathTo. For files it asks the callback about conflicts and
 * downloads; for folders it creates them. A reset event and a set of pending folder paths track
 * listings in progress.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.OnlineService.WebDav;
using BackItUp.OnlineService.WebDav.Model;
using NorveTor.Cloud.WebDav;
using NorveTor.Models;
using NorveTor.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Common;
using Utilities.Extensions;
using WebDav;
using WebDav.Client.Helpers;

namespace NorveTor.Transfer
{
    internal class TransferFromWebDav : TransferFrom
    {
        protected TransferFromWebDavMachine transferFromWebDav = null;

        public TransferFromWebDav(IList<TransferItem> transferList, ITransferCallback transferCallback, RestoreJob restoreJob) : base(transferList, transferCallback)
        {
            var cloud = GetWebDavCloudInstance(restoreJob);
            transferFromWebDav = new TransferFromWebDavMachine(cloud, this._transferList, transferCallback);
        }
        /// <summary>
        /// Starts the machine without waiting for it and reports true whatever happens afterwards.
        /// </summary>
        public override bool Start()
        {
            transferFromWebDav.StartAsync();
            return true;
        }

        public override bool Stop()
        {
            return transferFromWebDav.Stop();
        }

        public void IgnoreError()
        {
            transferFromWebDav.IgnoreError();
        }

        public void RecognizeError()
        {
            transferFromWebDav.RecognizeError();
        }

        /// <summary>
        /// Returns null when the job has no extended target or no online service info. Otherwise it
        /// reuses a cloud already registered for the same host and user name. If none exists, one
        /// is built from the job's address, credentials, root directory and the default timeout,
        /// its account and service info are cached, and it is registered so later lookups for that
        /// host and user find it.
        /// </summary>
        private IWebDavCloud GetWebDavCloudInstance(RestoreJob restoreJob)
        {
            IWebDavCloud cloud = null;
            if (!restoreJob.ExtendJobTarget.IsNull() && !restoreJob.ExtendJobTarget.OnlineServiceInfo.IsNull())
            {
                cloud = WebDavCloudManager.Instance.GetWebDavCloud(restoreJob.ExtendJobTarget.OnlineServiceInfo.Host, restoreJob.ExtendJobTarget.OnlineServiceInfo.UserName);
                if (cloud.IsNull())
                {
                    cloud = new WebDavCloud(
                        new WebDavClientParams
                        {
                            BaseAddress = new Uri(restoreJob.ExtendJobTarget.OnlineServiceInfo.BaseAddressAbsoluteUri),
                            Credentials = new NetworkCredential(restoreJob.ExtendJobTarget.OnlineServiceInfo.UserName, restoreJob.ExtendJobTarget.OnlineServiceInfo.Password),
                            RootDirectory = restoreJob.ExtendJobTarget?.OnlineServiceInfo?.RootDirectory,
                            Timeout = WebDavConstant.DEFAULT_TIMEOUT
                        }, restoreJob.ExtendJobTarget.OnlineTarget, WebDavCustomType.Unknown);
                    if (!cloud.IsNull()) cloud.SaveCachedAccountAndServiceInfo();
                    WebDavCloudManager.Instance.AddCloud(cloud);
                }
            }
            return cloud;
        }
    }

    internal class TransferFromWebDavMachine : TransferWebDavMachine
    {
        private bool isMultithreadingEnabled = false;
        private object locker_query_remote_folder = new object();
        /// <summary>
        /// Remote folder paths queued but not yet listed; every change goes through
        /// locker_query_remote_folder.
        /// </summary>
        private IList<string> remoteFolderToQueryCollection = new List<string>();
        /// <summary>
        /// Starts signaled; TransferItemAsync resets it for the length of QueryRemoteResource and
        /// sets it again afterwards.
        /// </summary>
        private ManualResetEvent queryResourceEvent = new ManualResetEvent(true); 

        public TransferFromWebDavMachine(IWebDavCloud webDavCloud, IList<TransferItem> transferList, ITransferCallback transferCallback, int threadCount = 4) : base(webDavCloud, transferCallback, threadCount)
        {
            // Every given item is queued here; children are added later as folders are listed.
            transferList.ForEach(item => queue.Enqueue(item));
        }
        protected override bool GetNextItems()
        {
            // Waits up to 60 seconds for a running listing, which may enqueue children, so the
            // queue is checked after that listing has ended; after the timeout the check runs
            // anyway.
            queryResourceEvent.WaitOne(TimeSpan.FromSeconds(60));
            if (isMultithreadingEnabled)
            {
                return queue.Any() || remoteFolderToQueryCollection.Any();
            }
            else
            {
                return queue.Any();
            }
        }
        /// <summary>
        /// Lists the item on the server, then restores it. A listing error removes the item's path
        /// from the pending set and returns a cancelled or query-error result. The event is set
        /// again on every path, including a null item.
        /// </summary>
        protected override async Task<TransferResult> TransferItemAsync(TransferItem transferItem, CancellationTokenSource cancellationTokenSource = null)
        {
            if (transferItem.IsNull()) { queryResourceEvent.Set(); return new TransferResult(false, WebDavError.OperationFailed, null); }
            logger.DebugFormat("TransferFromWebDavMachine TransferItemAsync start, item name: {0}, remote path: {1}, local path: {2}", transferItem.Name, transferItem.PathFrom, transferItem.PathTo);
            TransferResult transferResult = null;
            try
            {
                queryResourceEvent.Reset();
                transferResult = await QueryRemoteResource(transferItem, cancellationTokenSource);
            }
            catch (OperationCanceledException ex)
            {
                DeletePathToScan(transferItem.PathFrom);
                transferResult = new TransferResult(false, WebDavError.Cancelled, ex);
                logger.Debug("QueryRemoteResource canceled", ex);
            }
            catch (Exception ex)
            {
                DeletePathToScan(transferItem.PathFrom);
                transferResult = new TransferResult(false, WebDavError.QueryResourceError, ex);
                logger.Debug("QueryRemoteResource exception", ex);
            }
            finally
            {
                queryResourceEvent.Set();
            }
            if (!transferResult.IsSucceeded) return transferResult;

            // The server root is BaseAddress joined with RootDirectory. Its path part is stripped
            // from the remote path and the rest is decoded, so for a root path "/dav/backup/" and
            // a remote path "/dav/backup/docs/a.txt" the part kept is "docs/a.txt".
            var rootWebCloudUri = new Uri(webDavClientParams.BaseAddress, webDavClientParams.RootDirectory);
            transferItem.PathFrom = WebDavHelper.GetRelatedUri(webDavCloud.Root, transferItem.PathFrom);
            var pathTo = transferItem.PathFrom;
            if (pathTo.StartsWith(rootWebCloudUri.AbsolutePath)) pathTo = pathTo.Remove(0, rootWebCloudUri.AbsolutePath.Length);
            pathTo = NorveTor.Cloud.CloudPathMapper.DecodeCloudPath(pathTo);
            #region Start restore
            if (!transferItem.IsDir)
            {
                // A file whose remote path lies outside the server root can't be mapped and fails
                // with IOError.
                if (transferItem.PathFrom.StartsWith(rootWebCloudUri.AbsolutePath))
                {
                    // ConvertToLocalPath places the unescaped relative path under the item's
                    // PathTo; a target that resolves outside PathTo fails instead of being
                    // written.
                    var localFilePath = WebDavFolderManager.ConvertToLocalPath(transferItem.PathTo, Uri.UnescapeDataString(pathTo));
                    if (!IsPathInsideFolder(transferItem.PathTo, localFilePath))
                    {
                        return new TransferResult(false, WebDavError.IOError, null);
                    }

                    // Times and size of an existing local file are read for the conflict
                    // decision; without a local file the times stay now and Size stays unset.
                    var localTransferItem = new TransferItem()
                    {
                        PathTo = Path.GetDirectoryName(localFilePath),
                        Name = Path.GetFileName(localFilePath),
                        IsDir = transferItem.IsDir,
                        ItemCreationTime = DateTime.Now,
                        ItemModifyTime = DateTime.Now
                    };
                    if (Alphaleonis.Win32.Filesystem.File.Exists(localFilePath))
                    {
                        localTransferItem.Size = Alphaleonis.Win32.Filesystem.File.GetSize(localFilePath);
                        DateTime creationTime = localTransferItem.ItemCreationTime, modifyTime = localTransferItem.ItemModifyTime;
                        FileAPI.GetFileTime(localFilePath, ref creationTime, ref modifyTime);
                        localTransferItem.ItemCreationTime = creationTime;
                        localTransferItem.ItemModifyTime = modifyTime;
                    }
                    // Replace is the default when no callback is set.
                    FileConflictAction conflictAction = FileConflictAction.FCA_Replace;
                    if (!transferCallback.IsNull())
                    {
                        conflictAction = transferCallback.OnItemTransferHandleConflict(transferItem, localTransferItem);
                    }
                    switch (conflictAction)
                    {
                        // Replace rebuilds the target from the local item's folder and name, so a
                        // rename the callback makes on that item decides where the file goes;
                        // answers with no case here download to the original path.
                        case FileConflictAction.FCA_Replace:
                        case FileConflictAction.FCA_ReplaceAll:
                            localFilePath = Path.Combine(localTransferItem.PathTo, localTransferItem.Name);
                            break;
                        case FileConflictAction.FCA_Cancel:
                            return new TransferResult(false, WebDavError.Cancelled, null);
                        // Keeping the local file counts as success without a download.
                        case FileConflictAction.FCA_NotReplace:
                            return new TransferResult(true, NorveTor.Transfer.TransferError.Ok, null);
                    }
                    var downloadResult = await webDavClient.DownloadFileToDirectoryAsync(transferItem.PathFrom, Path.GetDirectoryName(localFilePath), Path.GetFileName(localFilePath), cancellationTokenSource);
                    if (downloadResult.ErrorCode == WebDavError.None)
                    {
                        // On success the item's size is taken from the downloaded file and the
                        // server times are applied; a failure to set times is only logged and
                        // doesn't fail the item.
                        if (File.Exists(localFilePath))
                        {
                            transferItem.Size = File.GetSize(localFilePath);
                            try
                            {
                                FileAPI.SetFileTime(localFilePath, transferItem.ItemModifyTime, transferItem.ItemCreationTime);
                            }
                            catch (Exception ex)
                            {
                                logger.Debug("Try set file time failed, local path is \"" + localFilePath + "\", exception: " + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        logger.Debug(downloadResult.ToString());
                        return new TransferResult(downloadResult.ErrorCode, downloadResult.Exception);
                    }
                }
                else
                {
                    return new TransferResult(false, WebDavError.IOError, null);
                }
            }
            else
            {
                // Folders skip the conflict question; the local folder is created if missing, so
                // empty folders are restored too.
                var localFolderPath = WebDavFolderManager.ConvertToLocalPath(transferItem.PathTo, Uri.UnescapeDataString(pathTo));
                if (!IsPathInsideFolder(transferItem.PathTo, localFolderPath))
                {
                    return new TransferResult(false, WebDavError.IOError, null);
                }
                if (!Directory.Exists(localFolderPath))
                {
                    Directory.CreateDirectory(localFolderPath);
                }
            }
            #endregion
            logger.DebugFormat("TransferItemAsync end, item name: {0}, remote path: {1}, local path: {2}", transferItem.Name, transferItem.PathFrom, transferItem.PathTo);
            return new TransferResult(true, TransferError.Ok, null);
        }

        /// <summary>
        /// Fills in a not-yet-queried item from a listing of its remote path and queues its
        /// children. An item with CloudId set counts as already queried and returns success.
        /// Children that are files get CloudId when queued and folders don't, so each folder is
        /// listed when it is dequeued. An empty listing, or one with no entry whose Uri equals
        /// PathFrom, fails with IOError.
        /// </summary>
        private async Task<TransferResult> QueryRemoteResource(TransferItem transferItem, CancellationTokenSource cancellationTokenSource = null)
        {
            if (transferItem.IsNull() || !transferItem.CloudId.IsNull()) { return new TransferResult(true, TransferError.Ok); } //remote resource has been queried.
            var webDavResources = await webDavClient.ListDirectoryWithReturnedContentAsync(transferItem.PathFrom, cancellationTokenSource);
            if (webDavResources.IsNull() || webDavResources.Count == 0) { return new TransferResult(WebDavError.IOError, null); }
            // The item's own entry is the one whose Uri equals PathFrom exactly; all other entries
            // are its children.
            var selfResource = webDavResources.FirstOrDefault(resource => string.Compare(transferItem.PathFrom, resource.Uri) == 0);
            if (!selfResource.IsNull())
            {
                transferItem.CloudId = selfResource.Uri;
                transferItem.Name = WebDavHelper.GetDisplayName(new Uri(webDavCloud.Root), selfResource);
                // Missing server dates fall back to now.
                transferItem.ItemCreationTime = selfResource.CreationDate ?? DateTime.Now;
                transferItem.ItemModifyTime = selfResource.LastModifiedDate ?? DateTime.Now;
                transferItem.IsDir = selfResource.IsCollection;
                if (transferItem.IsDir)
                {
                    // This folder is being listed now, so it leaves the pending set.
                    DeletePathToScan(transferItem.PathFrom);
                }
                else
                {
                    transferItem.Size = selfResource.ContentLength ?? 0;
                }
            }
            else
            {
                return new TransferResult(WebDavError.IOError, null);
            }
            #region init sub resources
            // Each other entry becomes an item with the parent's PathTo, the restore target,
            // because TransferItemAsync rebuilds subfolders from the remote path. Only files get
            // CloudId, which later spares them a listing. Missing lengths count as 0.
            var subTransferItems = webDavResources.Where(resource => string.Compare(transferItem.PathFrom, resource.Uri) != 0).Select(newResource =>
            {
                TransferItem newItem = new TransferItem()
                {
                    Name = WebDavHelper.GetDisplayName(new Uri(webDavCloud.Root), newResource),
                    ItemCreationTime = newResource.CreationDate ?? DateTime.Now,
                    ItemModifyTime = newResource.LastModifiedDate ?? DateTime.Now,
                    PathFrom = newResource.Uri,
                    PathTo = transferItem.PathTo,
                    IsDir = newResource.IsCollection,
                    CloudId = !newResource.IsCollection ? newResource.Uri : null,
                    Size = newResource.IsCollection ? 0 : ((long)newResource.ContentLength.GetValueOrDefault())
                };
                return newItem;
            });
            foreach (var item in subTransferItems)
            {
                // A child is skipped when an item with the same PathFrom is already waiting in the
                // queue; queued folders also join the pending set.
                if (!queue.Any(existItem => string.Compare(item.PathFrom, existItem.PathFrom) == 0))
                {
                    if (item.IsDir) RecordPathToScan(item.PathFrom);
                    queue.Enqueue(item);
                }
            }
            #endregion
            return new TransferResult(WebDavError.None, null);
        }

        /// <summary>
        /// Same containment rule as the online machine: both paths are made full and compared
        /// case-insensitively, and the path must equal the base or lie under the base plus a
        /// separator. With base C:\Restore, C:\Restore\..\x is rejected. An empty base means the
        /// current directory.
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
        /// Adds the path only if absent, under the lock, so the pending set holds no duplicates.
        /// </summary>
        private void RecordPathToScan(string path)
        {
            lock (locker_query_remote_folder)
            {
                if (!remoteFolderToQueryCollection.Contains(path))
                {
                    remoteFolderToQueryCollection.Add(path);
                }
            }
        }

        /// <summary>
        /// Removes the path under the lock; an absent path leaves the set unchanged.
        /// </summary>
        private void DeletePathToScan(string path)
        {
            lock (locker_query_remote_folder)
            {
                if (remoteFolderToQueryCollection.Contains(path))
                {
                    remoteFolderToQueryCollection.Remove(path);
                }
            }
        }
    }
}
