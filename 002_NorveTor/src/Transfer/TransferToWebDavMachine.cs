/*
 * Uploads items from a file store to a WebDAV server, pulling them in batches of five into the
 * base class's queue. For each item it maps the local parent directory to a server path and
 * records the full cloud URI on the item. It then creates any missing remote folders level by
 * level under an async lock, and uploads the item if it is a file. A cached, rate-limited space
 * check lets the base machine tell whether failures come from a full server. Created folders are
 * remembered in folderManager, so later items skip server round-trips.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.OnlineService.WebDav;
using BackItUp.OnlineService.WebDav.Model;
using NorveTor.Cloud;
using NorveTor.Cloud.WebDav;
using NorveTor.Models;
using NorveTor.Runner;
using Utilities.Common;
using Utilities.Extensions;
using WebDav;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
#pragma warning disable CS0162

namespace NorveTor.Transfer
{
    class TransferToWebDavMachine : TransferWebDavMachine
    {
        /// <summary>
        /// Caches the last space verdict. A new check is due once more than 30 seconds have passed;
        /// the time starts at MinValue, so the first call always checks.
        /// </summary>
        internal class CheckServerSpaceInfo
        {
            internal bool LatestStatueOfInsufficientSpace { set; get; }
            internal DateTime LatestCheckServerSpaceTime { set; get; } = DateTime.MinValue;
            internal bool IsNeedCheckAgain()
            {
                return DateTime.Now - LatestCheckServerSpaceTime > TimeSpanToCheckServerSpace;
            }
            readonly TimeSpan TimeSpanToCheckServerSpace = TimeSpan.FromSeconds(30);
        }

        protected IFileStore transferFileStore;
        CheckServerSpaceInfo checkServerSpaceInfo = new CheckServerSpaceInfo();
        const int transferFileBatchCount = 5;
        AsyncLock directoryAsyncLocker = new AsyncLock();

        /// <summary>
        /// 20 MiB (20 × 1024 × 1024) of tolerance added to the free space before the server is
        /// declared full.
        /// </summary>
        long bufferOfServerSpaceSize = 20971520; // 20M
        public TransferToWebDavMachine(
            IWebDavCloud webDavCloud,
            IFileStore transferFileStore,
            ITransferCallback transferCallback,
            int threadCount = 4) : base(webDavCloud, transferCallback, threadCount)
        {
            this.transferFileStore = transferFileStore;
            // Reading starts at construction, so GetNextItems can pull items on its first call.
            this.transferFileStore.GetItemsStart(true);
        }

        /// <summary>
        /// Returns false only when the store is exhausted. Otherwise it refills the queue with up
        /// to five items, only when the queue is empty, and returns true even if nothing was added.
        /// </summary>
        protected override bool GetNextItems()
        {
            if (transferFileStore.IsReadEnd)
            {
                return false;
            }

            if (queue.IsEmpty)
            {
                var nextItems = transferFileStore.GetNextTransferItems(transferFileBatchCount);
                nextItems?.ForEach(transferItem =>
                {
                    queue.Enqueue(transferItem);
                });
            }

            return true;
        }

        /// <summary>
        /// A direct insufficient-space error always counts. Otherwise the cached verdict is reused
        /// within 30 seconds of the last check, because the quota query is slow.
        /// </summary>
        protected override bool IsTargetInsufficientSpace(TransferResult result)
        {
            if (result.WebDavError == WebDavError.ServerInsufficientSpace) return true;

            // Because server get total/used space API is slow, we must cache the result because processing files is frequent.
            // Check the server space size again if time is enough
            if (checkServerSpaceInfo.IsNeedCheckAgain() == false)
            {
                return checkServerSpaceInfo.LatestStatueOfInsufficientSpace;
            }

            try
            {
                int errorCount = 0;
                var isRetrySuccess = false;
                // Refreshes the quota up to RETRY_COUNT_SINGLE_FILE times, stopping at the first
                // success. The async call is blocked on synchronously.
                while (!isRetrySuccess && errorCount < RETRY_COUNT_SINGLE_FILE)
                {
                    isRetrySuccess = RefreshInfosAsync().ConfigureAwait(false).GetAwaiter().GetResult(); // Attention to dead lock
                    ++errorCount;
                }

                // Set before the results are inspected, so even a failed refresh postpones the
                // next check by 30 seconds.
                checkServerSpaceInfo.LatestCheckServerSpaceTime = DateTime.Now; // Refresh the latest check time

                // failed to get server used info, perhaps network error, not server insufficent
                if (isRetrySuccess == false)
                { 
                    return checkServerSpaceInfo.LatestStatueOfInsufficientSpace = false;
                }

                // remote server has no size limit, don't need check
                if (webDavCloud.GetTotalSpace(false) <= 0)
                {
                    return checkServerSpaceInfo.LatestStatueOfInsufficientSpace = false;
                }

                // Success to get Total/Used value from server
                var leftCapacitySpace = webDavCloud.GetTotalSpace(false) - webDavCloud.GetUsedSpace(false);
                leftCapacitySpace += bufferOfServerSpaceSize; // Add more extra space for tolerance
                // Sums the sizes of all queued failed items, not just the current one, and tags
                // result with the error when they exceed the space left.
                if (queueOfFailedItems.Aggregate<TransferItem, long>(0, (current, failedItem) => current + failedItem.Size) > leftCapacitySpace)
                {
                    result.WebDavError = WebDavError.ServerInsufficientSpace;
                    return checkServerSpaceInfo.LatestStatueOfInsufficientSpace = true; // Server left space is not enough
                }

                return checkServerSpaceInfo.LatestStatueOfInsufficientSpace = false;
            }
            catch (Exception ex)
            {
                logger.Debug($"IsTargetInsufficientSpace exception: {ex.Message}");
            }

            // Reached only after an exception. If the throw came before the timestamp update, the
            // next call checks again.
            return checkServerSpaceInfo.LatestStatueOfInsufficientSpace = false;
        }

        protected override async Task<TransferResult> TransferItemAsync(TransferItem transferItem, CancellationTokenSource cancellationTokenSource = null)
        {
            // A null item fails with Unknown before any path work.
            if (transferItem.IsNull())
            {
                return new TransferResult(false, WebDavError.Unknown);
            }

            logger.DebugFormat("TransferToWebDavMachine TransferItemAsync start, item name: {0}, local path: {1}",
                               transferItem.Name, transferItem.PathFrom);

            string rawPath = string.Empty;
            var webDavResult = new WebDavResult(WebDavError.OK);
            // A directory is its own target folder; a file targets its parent, so uploads go into
            // the containing remote folder.
            if (transferItem.IsDir)
            {
                rawPath = transferItem.PathFrom;                    // 当前目录作为父目录
            }
            else
            {
                rawPath = Path.GetDirectoryName(transferItem.PathFrom);     // 当前文件的父目录作为父目录
            }

            // 服务器端上传的路径（相对云盘重定向目录的相对路径）
            var wrappedRelativeServerPath = CloudPathMapper.ConvertToWithEscaped(rawPath, string.Empty);
            var relativeServerPath = wrappedRelativeServerPath?.Item2;

            // 构建上传到云上的远程目录（Rooted）的绝对URI
            Uri remoteUploadAbsoluteDirUri = new Uri(webDavClientParams.BaseAddress.AbsoluteUri).Append(webDavClientParams.RootDirectory, relativeServerPath);
            
            // 绝对云端 URI 写回到传输项
            transferItem.CloudId = remoteUploadAbsoluteDirUri.Append(Uri.EscapeDataString(transferItem.Name ?? string.Empty)).AbsoluteUri;   // 完全URI

            WebDavFolder remoteUploadAbsoluteWebDavFolder = new WebDavFolder(remoteUploadAbsoluteDirUri);

            // 逐级创建云上目录
            using (await directoryAsyncLocker.LockAsync())
            {
                webDavResult = await CreateRemoteDirectoryByEnumeration(remoteUploadAbsoluteWebDavFolder, cancellationTokenSource);
            }

            // 如果之前有不成功，则直接返回
            if (!webDavResult.IsSuccessful)
            {
                return new TransferResult(WebDavErrorHandler.ConverterFromWebDavResult(webDavResult, cancellationTokenSource));
            }

            // 如果是文件，则上传
            if (transferItem.IsDir)
            {
                return new TransferResult(true);    // 创建目录的逻辑已经上面完成了
            }
            else
            {
                WebDavResponse webDavResponse = await webDavClient.UploadFileToDirectoryAsync(transferItem.PathFrom, remoteUploadAbsoluteDirUri.AbsoluteUri, cancellationTokenSource);

                logger.DebugFormat("TransferItemAsync end, result:{0}, item name: {1}, local path: {2}, item cloud id: {3}, response: {4}",
                                   webDavResponse.IsSuccessful, transferItem.Name, transferItem.PathFrom, transferItem.CloudId, webDavResponse.ToString());

                // Any unsuccessful response maps to TransferFailed, wrapped with the response
                // details.
                return new TransferResult(WebDavErrorHandler.WrapWebDavError(webDavResponse.IsSuccessful ? WebDavError.OK : WebDavError.TransferFailed, webDavResponse, null, cancellationTokenSource));
            }
        }

        /// <summary>
        /// Strips the root URI from the folder URI, splits the rest into segments and walks the
        /// prefixes /a/, /a/b/ and so on. Each prefix missing from folderManager is checked on the
        /// server and created if absent. The walk stops on cancellation or the first failed create
        /// and returns that error.
        /// </summary>
        protected async Task<WebDavResult> CreateRemoteDirectoryByEnumeration(WebDavFolder webDavFolder, CancellationTokenSource cancellationTokenSource = null)
        {
            var result = new WebDavResult(WebDavError.OK);

            var rootUri = new Uri(webDavClientParams.BaseAddress, webDavClientParams.RootDirectory);
            var uriStrings = webDavFolder.Uri?.AbsoluteUri.Replace(rootUri.AbsoluteUri, string.Empty).Trim('/').Split('/');

            var combinedUriString = "/";    // 必须以 '/' 开头，否则服务端创建文件夹时访问的路径不对
            foreach (var uriString in uriStrings)
            {
                if (!uriString.IsNullOrEmpty())
                {
                    // Checked per segment, so a cancel stops before the next level is created.
                    if (isCanceled)
                    {
                        logger.ErrorFormat("Task has been canceled");
                        result.SetProperties(WebDavError.Cancelled);
                        break;
                    }

                    // 检查服务器是否已创建每级子目录
                    combinedUriString += $"{uriString}/";   // 必须以 '/' 结尾，否则创建文件夹时是以目录的名称创建文件，没有创建文件夹
                    if (!folderManager.DirectoryExists(combinedUriString))
                    {
                        if (!(await webDavClient.FileExistsAsync(combinedUriString, cancellationTokenSource)))
                        {
                            var response = await webDavClient.CreateDirectoryAsync(combinedUriString, cancellationTokenSource);
                            if (!response.IsSuccessful)
                            {
                                logger.ErrorFormat("CreateDirectory failed, remote path is {0}, result: {1}", combinedUriString, response.ToString());
                                result.SetProperties(WebDavError.CreateFolderFailed, response);
                                break;
                            }
                        }

                        // Cached both after a create and when the server already had the folder,
                        // so each prefix is queried at most once while cached.
                        folderManager.Add(combinedUriString, new WebDavFolder(new Uri(webDavFolder.Uri, combinedUriString)));
                    }
                }
            }

            return result;
        }
    }
}
