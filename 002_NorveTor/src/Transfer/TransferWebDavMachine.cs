/*
 * Runs a pool of worker tasks over a shared queue of transfer items. When the queue runs dry, the
 * workers refill it through the subclass's GetNextItems and send each item through the subclass's
 * TransferItemAsync. Each item's result is stored in its custom data, and failures are collected.
 * RunAsync condenses these into one TransferResult for OnTransferEnd. Cancellation is shared
 * through isCanceled and one CancellationTokenSource handed to every transfer, and lack of space
 * on the target stops all workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackItUp.NLogger;
using BackItUp.OnlineService.WebDav;
using NorveTor.Cloud.WebDav;
using WebDav;

namespace NorveTor.Transfer
{
    /// <summary>
    /// The base of the WebDAV transfers: worker tasks take items from the queue (asking
    /// GetNextItems for more once it is drained), transfer each with retries, and report every
    /// item. OnTransferStart and OnTransferEnd are raised exactly once, also after Stop; Stop
    /// only asks the workers to end. While errors are ignored (around a system sleep) a worker
    /// pauses after each failed item.
    /// </summary>
    internal abstract class TransferWebDavMachine
    {
        /// <summary>
        /// The number of attempts, not of retries: each item is tried at most three times.
        /// </summary>
        protected const int RETRY_COUNT_SINGLE_FILE = 3;
        /// <summary>
        /// While errors are ignored, a failed item holds its worker for up to 30000 ms. The wait
        /// runs in 300 ms slices, so Stop or RecognizeError ends it within one slice.
        /// </summary>
        private const int IGNORE_ERROR_PAUSE = 30000;
        private const int IGNORE_ERROR_PAUSE_SLICE = 300;

        protected readonly ConcurrentQueue<TransferItem> queue = new ConcurrentQueue<TransferItem>();
        protected readonly ILog logger = LogHelper.OnlineLogger;
        protected readonly IWebDavCloud webDavCloud;
        protected readonly EllemexWebDavClient webDavClient;
        protected readonly WebDavClientParams webDavClientParams;
        protected readonly ITransferCallback transferCallback;
        protected readonly WebDavFolderManager folderManager = new WebDavFolderManager();
        /// <summary>
        /// Volatile because Stop may set it from any thread while every worker loop reads it.
        /// </summary>
        protected volatile bool isCanceled;
        private volatile bool isIgnoreError;

        /// <summary>
        /// When no item succeeded, the result of the most recently enqueued failure becomes the
        /// overall result.
        /// </summary>
        private readonly ConcurrentQueue<TransferItem> failedItems = new ConcurrentQueue<TransferItem>();
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Serializes GetNextItems so only one worker refills the queue at a time.
        /// </summary>
        private readonly object nextItemsLocker = new object();
        private readonly int threadCount;
        private int succeededCount;
        /// <summary>
        /// Set when insufficient space stops the run; it outranks every other final result.
        /// </summary>
        private TransferResult stopResult;

        protected TransferWebDavMachine(IWebDavCloud webDavCloud, ITransferCallback transferCallback, int threadCount)
        {
            this.webDavCloud = webDavCloud;
            // A null cloud or client leaves the client null, and RunAsync then ends at once with
            // WE_SessionInvalid.
            this.webDavClient = webDavCloud?.WebDavClient;
            this.webDavClientParams = webDavClient?.ClientParams;
            this.transferCallback = transferCallback;
            // Zero or negative counts still give one worker.
            this.threadCount = Math.Max(1, threadCount);
        }

        protected IEnumerable<TransferItem> queueOfFailedItems
        {
            get { return failedItems; }
        }

        /// <summary>False once no more work can come.</summary>
        protected abstract bool GetNextItems();

        protected abstract Task<TransferResult> TransferItemAsync(TransferItem transferItem, CancellationTokenSource cancellationTokenSource = null);

        protected virtual bool IsTargetInsufficientSpace(TransferResult result)
        {
            return false;
        }

        protected Task<bool> RefreshInfosAsync()
        {
            return webDavCloud.RefreshCloudInfoAsync(cancellationTokenSource);
        }

        /// <summary>Starts the transfer and returns at once; the end comes through OnTransferEnd.</summary>
        public void StartAsync()
        {
            // Not awaited. RunAsync catches its own exceptions, so OnTransferEnd is still raised.
            Task.Run(RunAsync);
        }

        public bool Stop()
        {
            isCanceled = true;
            // The flag stops workers from taking new items; the token is the one every in-flight
            // TransferItemAsync received.
            cancellationTokenSource.Cancel();
            return true;
        }

        public void IgnoreError()
        {
            logger.Debug("Start ignoring errors");
            isIgnoreError = true;
        }

        public void RecognizeError()
        {
            logger.Debug("End ignoring errors");
            isIgnoreError = false;
        }

        private async Task RunAsync()
        {
            TransferResult result = null;
            try
            {
                // Totals are reported only for items already queued; with an empty queue the
                // parameterless overload is used.
                if (queue.IsEmpty)
                {
                    transferCallback?.OnTransferStart();
                }
                else
                {
                    transferCallback?.OnTransferStart(queue.Count, queue.Sum(item => item.Size));
                }
                if (webDavClient == null)
                {
                    result = new TransferResult(false, WebDavError.WE_SessionInvalid, null);
                }
                else
                {
                    await Task.WhenAll(Enumerable.Range(0, threadCount).Select(i => Task.Run(WorkAsync)));
                    // Precedence is the stop result, then Cancelled, then the last failure's
                    // result (only when nothing succeeded), then success. For example, 3 successes
                    // and 2 failures give success, while 0 successes and 2 failures give the
                    // second failure's result.
                    result = stopResult
                        ?? (isCanceled ? new TransferResult(false, WebDavError.Cancelled, null)
                        : succeededCount == 0 && failedItems.Any() ? ((WebDavTransferItemCustomData)failedItems.Last().CustomData).Result
                        : new TransferResult(true, WebDavError.OK, null));
                }
            }
            catch (Exception ex)
            {
                logger.Error("TransferWebDavMachine", ex);
                result = new TransferResult(false, WebDavError.Unknown, ex);
            }
            transferCallback?.OnTransferEnd(result);
        }

        private async Task WorkAsync()
        {
            while (!isCanceled)
            {
                TransferItem item;
                // The queue is empty, so more work is requested under the lock, and false ends
                // this worker.
                if (!queue.TryDequeue(out item))
                {
                    bool hasMore;
                    lock (nextItemsLocker)
                    {
                        hasMore = GetNextItems();
                    }
                    if (!hasMore)
                    {
                        return;
                    }
                    // More work is promised but none is queued yet, so the worker waits 100 ms
                    // instead of spinning.
                    if (queue.IsEmpty)
                    {
                        await Task.Delay(100);
                    }
                    continue;
                }
                await TransferOneAsync(item);
            }
        }

        private async Task TransferOneAsync(TransferItem item)
        {
            transferCallback?.OnItemTransferStart(item);
            // RunAsync reads this object's Result when nothing succeeded.
            var customData = new WebDavTransferItemCustomData();
            item.CustomData = customData;
            TransferResult result = null;
            // Stops on success or Cancelled and retries other failures. The loop is skipped
            // entirely when the machine is already cancelled.
            for (uint retry = 0; retry < RETRY_COUNT_SINGLE_FILE && !isCanceled; retry++)
            {
                customData.RetryCount = retry;
                try
                {
                    result = await TransferItemAsync(item, cancellationTokenSource);
                }
                catch (Exception ex)
                {
                    // An exception counts as a failed attempt and is retried like any other
                    // failure.
                    result = new TransferResult(WebDavErrorHandler.WrapWebDavError(WebDavError.Unknown, null, ex, cancellationTokenSource));
                }
                if (result.IsSucceeded || result.WebDavError == WebDavError.Cancelled)
                {
                    break;
                }
            }
            // A null result means no attempt ran because of cancellation.
            result = result ?? new TransferResult(false, WebDavError.Cancelled, null);
            customData.Result = result;
            if (result.IsSucceeded)
            {
                Interlocked.Increment(ref succeededCount);
                // Reports the full size as done; the last argument is the size clamped to the int
                // range.
                transferCallback?.OnItemTransferProgress(item, new TransferProgress(item.Size, item.Size, (int)Math.Min(item.Size, int.MaxValue)));
            }
            else
            {
                failedItems.Enqueue(item);
            }
            transferCallback?.OnItemTransferEnd(item, result);
            // Insufficient space makes this result the final one and stops every worker.
            if (!result.IsSucceeded && !isCanceled && IsTargetInsufficientSpace(result))
            {
                stopResult = result;
                Stop();
            }
            for (int paused = 0; !result.IsSucceeded && isIgnoreError && !isCanceled && paused < IGNORE_ERROR_PAUSE; paused += IGNORE_ERROR_PAUSE_SLICE)
            {
                await Task.Delay(IGNORE_ERROR_PAUSE_SLICE);
            }
        }
    }
}
