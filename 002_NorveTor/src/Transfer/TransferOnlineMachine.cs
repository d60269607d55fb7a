/*
 * Runs cloud transfers on the worker pool of TransferMachine, pulling items in batches of 100 from
 * a file store and sending each one through the abstract TransferItem. A failed item gets its
 * result written into its custom data and is pushed to the queue tail. GetNextItem notices a
 * failed item at the head and pulls a fresh batch ahead of it, and ReportAllFailedTransferItems
 * reports the failures when a pass ends. ShouldStopWholeTransfer keeps a failure count shared by
 * all threads and decides when one failure ends the whole run. An obsolete authorization is
 * refreshed under the shared lock before the next item, and results are finally mapped to
 * ErrorCode values.
 */
using BackItUp.OnlineService;
using NorveTor.Error;
using NorveTor.Runner;
using Utilities.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BackItUp.Network.Common;

namespace NorveTor.Transfer
{
    #region TransferToCloud
    internal abstract class TransferOnlineMachine : TransferMachine
    {
        protected const int sleepTime = 500;
        const int MAX_RETRY = 10;
        /// <summary>
        /// Consecutive counted failures across all worker threads; it is changed only under the
        /// lock, in ShouldStopWholeTransfer.
        /// </summary>
        int continuousFailCount = 0;
        /// <summary>
        /// Set when a failure looks like an expired authorization (a 401, or a 404 on WebDav).
        /// RefreshAuthorization checks it before each item, and a successful refresh clears it.
        /// </summary>
        protected bool IsAuthObselete = false;
       

		/// <summary>
		/// this field is to solve the problem of transfer 356.bkf twice no matter its size is (8k bytes, 20G bytes)
		/// cause: because transfer file is multiple thread, before the failure event is handled by this class, another thread already handle one more failure and insert the item to the transferitem queue again.
		/// The failure item is inserted to the transferitem queue because transferitem provider need to know this failure so that this failure item can be sent to backend server to syn database.
		/// That why during ignore error, instead of using failure event, checking queue's top transfer.IsFailed is used.
		/// </summary>
		private volatile bool isIgnoreError = false;
		/// <summary>
		/// Null until SetDataSource is called; while it is null, GetNextItem only drains the queue
		/// and never pulls batches.
		/// </summary>
		NorveTor.Runner.IFileStore transferFileStore = null;

		private const int transferFileBatchCount = 100;


		#region private method
		
		// solution to the problem: trasnfer fail, no error reported to backup job
		// sub-cause: when enqueue again need to reset wait for the thread wake up, missing this reset will cause sub-cause 2
		// sub-cause 2: pop item from queue returns null. this causes all childeren to be failed with out the information
		private TransferItem GetNextItem()
        {

            // A null or already-failed item triggers a batch fetch first. With [F] queued (F
            // failed) and a batch [X, Y], F is pushed back, the batch goes in front to give [X, Y,
            // F], and X is returned. If the store is done or the batch is empty, the failed item
            // or null is returned unchanged. The lock is reentrant, so the nested PopItem and
            // PushItem locks do not block.
            lock (locker)
            {
                TransferItem item = PopItem();
				if (item == null || IsTransferItemFailed(item))
				{
					if (transferFileStore != null && !transferFileStore.IsReadEnd)
					{
                        
						IList<NorveTor.Transfer.TransferItem> batchTransferItems = transferFileStore.GetNextTransferItems(transferFileBatchCount);
						if (batchTransferItems != null && batchTransferItems.Any())
						{
							if (item != null)
							{
								PushItem(item);
							}
							PushItems(batchTransferItems);
                            item = PopItem(); 
						}

					}
				}
                
                return item;
            }
		}

		/// <summary>
		/// True only when the item carries a CloudTransferItem with a recorded result that did not
		/// succeed. Items without custom data count as not failed.
		/// </summary>
		private bool IsTransferItemFailed(TransferItem item)
		{
			CloudTransferItem transferItem = item.CustomData as CloudTransferItem;

			if (transferItem != null && transferItem.Result != null && transferItem.Result.IsSucceeded == false)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces the message of 401 service exceptions in FilterResult before failed items are
		/// reported.
		/// </summary>
		private const string notAuthorationMessage = "Authorization Token temporarily out of date";
		/// <summary>
		/// traverse reverse to report back all follow-up items that are failed (for new added items after the failure is happened)
		/// </summary>
		private void ReportAllFailedTransferItems()
		{
			// Empties the queue and walks it from the tail, reporting each item through
			// OnItemTransferEnd. The walk stops at the first item whose custom data is missing, is
			// not a CloudTransferItem, or has no result. All drained items leave the queue, and
			// those before the stopping point are not reported.
			TransferItem[] items = PopNontransferItems();
			for (int i = items.Length - 1; i >= 0 && items[i].CustomData != null; i--)
			{
				CloudTransferItem cloudItem = items[i].CustomData as CloudTransferItem;

                //only push failed item back
                if (cloudItem == null || cloudItem.Result == null)
                {
                    break;
                }
                // report back transfer failure item
                if (transferCallback != null)
                {
                    transferCallback.OnItemTransferEnd(items[i], FilterResult(cloudItem.Result));
                }
			}
		}

        /// <summary>
        /// Changes the result in place. A NetworkError carrying a CloudServiceException with
        /// service error 401 gets a new exception with InitialIntialError and the fixed message,
        /// while TransferError stays NetworkError. Every other result passes through unchanged.
        /// </summary>
        TransferResult FilterResult(TransferResult result)
        {
            if (result.TransferError == TransferError.NetworkError)
            {
                var cloudException = result.Exception as CloudServiceException;
                if (cloudException != null)
                {
                    if ((int)cloudException.ServiceError == 401)
                    {
                        //use the localized message
                        result.TransferError = TransferError.NetworkError;
                        result.Exception = new CloudServiceException(
                            OnlineServiceErrors.InitialIntialError,notAuthorationMessage,
                            notAuthorationMessage);
                    }
                }
            }
            return result;
        }

		/// <summary>
		///  Whether to break the whole transfer process when got some transfer failure events.
		///  The condition: retry more than N times, we think wan been down or local file system can not be 
		///  recoveried by retry(disk is full or folder is removed by some worng ways)
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		protected bool ShouldStopWholeTransfer(TransferResult result,ref bool isRetryFailed)
		{
			// Checked in order. When the count has reached MAX_RETRY, the next failure stops the
			// run, sets isRetryFailed and resets the count; with MAX_RETRY at 10, failures one to
			// ten raise the count to 10 and the eleventh returns true. Cancellation, maintenance
			// mode, insufficient subscription and a full disk stop at once. A 401, or a 404 on
			// WebDav, only marks authorization obsolete and is still counted. Ignorable local
			// errors return false without counting. Nothing is counted while errors are ignored,
			// and any success resets the count.
			lock (locker)
			{

                if (result.IsSucceeded == false)
                {
                    if (continuousFailCount == MAX_RETRY)
                    {
                        //Retry up to N times also failed
                        isRetryFailed = true;
                        continuousFailCount = 0;						return true;
                    }
                    else if(result.TransferError == TransferError.Cancelled)
                    {
                        return true;
                    }
                    else if (result.TransferError == TransferError.NetworkError)
                    {
                        var onlineException = result.Exception as CloudServiceException;
                        if (onlineException != null)
                        {
                            if (onlineException.ServiceError == ServerErrors.InMentanceMode ||
                                onlineException.ServiceError == ServerErrors.InsufficientSubscription)
                            {
                                return true;
                            }
                            else if ((int)onlineException.ServiceError == 401)
                            {
                                IsAuthObselete = true;
                            }
                            //for webdav
                            else if (cloudProvider == CloudStorageProvider.WebDav && (int)onlineException.ServiceError == 404)
                            {
                                IsAuthObselete = true;
                            }
                        }
                    }
                    else if (result.TransferError == TransferError.LocalError)
                    {
                        if (result.Exception != null && result.Exception.InnerException != null)
                        {
                            if (FileAPI.IsDiskFull(result.Exception.InnerException))
                            {
                                return true;
                            }
                            else if (IsResultIgnorable(result))
                            {
                                return false;
                            }
                        }
                    }

                    if (isIgnoreError == false)
                    {
                        continuousFailCount++;
                    }

				}
				else
				{
					continuousFailCount = 0;
				}
			}

			return false;
		}

		


		/// <summary>
		/// Store fail item information and push into queue 
		/// </summary>
		/// <param name="item"></param>
		/// <param name="result"></param>
		protected void SaveTransferFailure(TransferItem item,TransferResult result)
		{
			if (item.CustomData == null)
			{
				// A failed item with no custom data gets a CloudTransferItem with no file, so
				// IsTransferItemFailed and ReportAllFailedTransferItems can find its result later.
				item.CustomData = new CloudTransferItem() { File = null, Result = result };
            }
            else
            {
                ((CloudTransferItem)item.CustomData).Result = result;
            }
            PushItem(item);//failure item should be pushed back and let the provider can be able to access the item

            
        }

		#region RefreshAuthorization

        private bool RefreshAuthorization()
        {
            // Runs under the shared lock, so one thread refreshes while the others block here. A
            // failed refresh ends the pass only when it was cancelled or its mapped code is
            // OnlineNotAuthorized. Other failures leave the flag set, so the next item tries
            // again.
            lock (locker)
            {
                bool canGoNext = true;
                if (IsAuthObselete)
                {
                    TransferResult result = TryRefreashAuthorization();
                    if (result != null && result.IsSucceeded == true)
                    {
                        IsAuthObselete = false;
                    }
                    else
                    {
                        ToErrorCode(result, false);
                        if (result.TransferError == TransferError.Cancelled || 
                            (result.TransferError == TransferError.NetworkError && result.ErrCode==ErrorCode.OnlineNotAuthorized))
                        {
                            _logger.Debug("Can not refresh subscription, " + (result.TransferError).ToString());
                            canGoNext = false;
                        }
                    }
                }
                return canGoNext;
            }
        }
        #endregion RefreshAuthorization()
    
        /// <summary>
        /// While set, failures do not count toward MAX_RETRY, and each failure pauses the failing
        /// thread in WaitDuringIgnoreError.
        /// </summary>
        public void IgnoreError()
        {
            _logger.Debug("Start ignoring errors");
			isIgnoreError = true;
		}
		public void RecognizeError()
		{
            _logger.Debug("End ignoring errors");
			isIgnoreError = false;
		}
		/// <summary>
		/// Pauses only after a failure while errors are ignored: up to 30000 ms as 100 sleeps of
		/// 300 ms, ending early once the machine is stopped.
		/// </summary>
		private void WaitDuringIgnoreError(TransferResult transferResult)
		{
			//If ignoring error, we need to walk through all fail files
			if (isIgnoreError && !transferResult.IsSucceeded)
			{
				_logger.Debug("Failure happens during ignoring error period");
				TimeSpan pauseTimeLeft = TimeSpan.FromMilliseconds(pauseTime);
				while (pauseTimeLeft.TotalMilliseconds > 0 && IsStopped == false)
				{
					//Every 300ms, check if user cancels the backup progress
					Thread.Sleep(pauseSlice);
					pauseTimeLeft = pauseTimeLeft.Add(-pauseSlice);
				}

			}
		}

		/// <summary>
		/// Restarts reading the store and queues the first batch of up to 100 items.
		/// AddTransferItems wakes the workers if the queue was empty, and GetNextItem pulls the
		/// later batches on demand.
		/// </summary>
		public void SetDataSource(NorveTor.Runner.IFileStore transferFileStore)
		{
			this.transferFileStore = transferFileStore;
			this.transferFileStore.GetItemsStart(true);
			//transfer one batch of files
			IList<NorveTor.Transfer.TransferItem> batchTransferItems = transferFileStore.GetNextTransferItems(transferFileBatchCount);
			if (batchTransferItems != null)
			{
				AddTransferItems(batchTransferItems);
			}
		}
		#endregion
        /// <summary>
        /// One pass of a worker: take an item, refresh authorization if needed, transfer it and
        /// classify the result, until no item is left or the machine stops. Successes are reported
        /// at once. Failures go back to the queue through SaveTransferFailure and are reported by
        /// ReportAllFailedTransferItems at the end, after which the last result gets its ErrorCode.
        /// </summary>
        protected override TransferResult TransferItems()
		{
            _logger.Debug(transferMachineName + " starts to transfer items");
			bool isRetryFailed = false;
            TransferResult oneResult = null;
            TransferItem oneItem = null;
			oneItem = GetNextItem();

			while (oneItem != null && !IsStopped)
			{
                _logger.Debug("PopItem=" + oneItem.Name + " id=" + oneItem.CloudId);

                if (RefreshAuthorization() == false)
                {
                    break;
                }

                //if inotify is the provider of this infomation, 
                //the real transferFrom path and transferTo path will be checked for all item
                //in the background. The correct path will be set right away.
                if (CanIgnoreFile(oneItem))
				{
					// An item that already failed with an ignorable local error is pushed back,
					// not retried. Once every queued item is such an item, the pass ends with that
					// item's stored result, unless the last transferred result was already a
					// failure, which is kept instead.
					PushItem(oneItem);
					if (IsAllItems(CanIgnoreFile))
					{
						if (oneResult != null && !oneResult.IsSucceeded)
						{
							break;
						}
						oneResult = (oneItem.CustomData as CloudTransferItem).Result;
						break;
					}
					oneItem = GetNextItem();
					continue;
				}
                if (transferCallback != null)
                {
                    transferCallback.OnItemTransferStart(oneItem);
                }
                oneResult = TransferItem(oneItem);
				
                // A stop condition saves the failure and sets IsStopWhenAllItemTransferred, which
                // makes every worker exit after its current pass instead of waiting for more work.
                if (ShouldStopWholeTransfer(oneResult, ref isRetryFailed))
                {
                    SaveTransferFailure(oneItem, oneResult);

                    //Stop the transfer if we found the pattern,
					IsStopWhenAllItemTransferred = true;
					break;
				}
				if (!oneResult.IsSucceeded)
				{
					SaveTransferFailure(oneItem, oneResult);
				}
				else if (transferCallback != null)
				{
					transferCallback.OnItemTransferEnd(oneItem, oneResult);
				}
                // Runs after the failure is already queued, so the other threads keep working
                // while this one pauses.
                WaitDuringIgnoreError(oneResult);

				oneItem = GetNextItem();
			}
			ReportAllFailedTransferItems();
			ToErrorCode(oneResult, isRetryFailed);
			_logger.Debug(transferMachineName + " ends transfer items");
            return oneResult;
           
        }

        /// <summary>
        /// Returns null when authorization is not marked obsolete. Otherwise it hooks
        /// ServiceSubscribed, calls SubscribeService, and polls the waiter every 500 ms until a
        /// reply arrives or the machine stops, then unhooks the handler.
        /// </summary>
        protected TransferResult TryRefreashAuthorization()
        {
            TransferResult result = null;
            if (IsAuthObselete)
            {
                _logger.Debug("Authorization is obselete, start to refresh");
                CloudServiceEventArgs eventargs;

                using (ManualResetEvent waiter = new ManualResetEvent(false))
                {
                    eventargs = null;
                    System.EventHandler<CloudServiceEventArgs> callback = (s, e) =>
                    {
                        // The handler can run after the using block has disposed the waiter; Set
                        // then throws ObjectDisposedException, which is swallowed.
                        try
                        {
                            eventargs = e;
                            waiter.Set();
                        }
                        catch(ObjectDisposedException)
                        {
                        }
                    };
                    CloudService.ServiceSubscribed += callback;
                    CloudService.SubscribeService();
                    //Wait for response
                    do
                    {
                    } while (!IsStopped && !waiter.WaitOne(500));

                    CloudService.ServiceSubscribed -= callback;
                
                    // No reply means the wait ended because the machine stopped. The event args
                    // built here mean GetResultFrom never receives null from this path.
                    if (eventargs == null)
                    {
                        //ignore it
                        _logger.Debug("Authorization refreshment is stopped by user");
                        eventargs = new CloudServiceEventArgs(false, true, null);
                    }
                    else if (eventargs.IsSucceeded)
                    {
                        IsAuthObselete = false;
                        _logger.Debug("Authorization refreshed successfully");
                    }
                    else
                    {
                        _logger.Warn("Authorization refreshed failed\n" + eventargs.Exception);

                    }
                    result = GetResultFrom(eventargs);
                }
            }
			return result;
		}

		/// <summary>
		/// Sets result.ErrCode in place and leaves a null result alone. Cancellation is checked
		/// first. A NetworkError with a CloudServiceException becomes OnlineServerError after the
		/// retry limit, or otherwise a code chosen by the service error. A NetworkError with any
		/// other exception gives OnlineLocalError, and one with no exception gives
		/// OnlineUnknownError. Other failures give OnlineRetryFailed after the retry limit, then
		/// OnlineLocalError for local errors or any exception, raised to OutOfSpace when the inner
		/// exception means a full disk.
		/// </summary>
		private void ToErrorCode(TransferResult result, bool isRetryFailed)
		{
			if (result == null)
			{
				return;
			}
			ErrorCode code = ErrorCode.ErrorOK;
            if (result.IsSucceeded == false)
			{
                if (result.TransferError == TransferError.Cancelled)
				{
					code = ErrorCode.UserAbort;
				}
                else if (result.TransferError == TransferError.NetworkError)
                {
                    CloudServiceException exception = result.Exception as CloudServiceException;
                    if (exception != null)
                    {
                        //retry failed happened
                        if (isRetryFailed)
                        {
                            code = ErrorCode.OnlineServerError;
                        }
                        else
                        {
                            switch (exception.ServiceError)
                            {
                                case ServerErrors.InMentanceMode:
                                {
                                    code = ErrorCode.OnlineInMentanceMode;
                                    break;
                                }
                                case ServerErrors.NotAuthorized:
                                {
                                    code = ErrorCode.OnlineNotAuthorized;
                                    break;
                                }
                                case ServerErrors.InsufficientSubscription:
                                {
                                    code = ErrorCode.OnlineInsufficientSpace;
                                    break;
                                }
                                default:
                                {
                                    code = ErrorCode.OnlineUnknownError;
                                    break;
                                }

                            }
                        }
                    }
                    else if (result.Exception != null)
                    {
                        code = ErrorCode.OnlineLocalError;
                    }
                    else
                    {
                        code = ErrorCode.OnlineUnknownError;
                    }
                }
				else if (isRetryFailed)
				{
					code = ErrorCode.OnlineRetryFailed;
				}
                else if (result.TransferError == TransferError.LocalError ||
                    result.Exception != null)
                {
                    code = ErrorCode.OnlineLocalError;

                    if (result.Exception != null && Utilities.Common.FileAPI.IsDiskFull(result.Exception.InnerException))
                    {
                        code = ErrorCode.OutOfSpace;
                    }
                }
                
				else
				{
					code = ErrorCode.OnlineUnknownError;
				}
			}
			result.ErrCode = code;
		}

        /// <summary>
        /// A null exception maps to Ok. The init, assembly and local file I/O codes are local
        /// errors, the transfer and session-expiry codes are network errors, and anything else is
        /// Unknown.
        /// </summary>
        protected TransferError GetTranferErrorFromException(CloudServiceException exception)
		{
			TransferError error = TransferError.Ok;
			if (exception != null)
			{
				if (exception.ErrorCode == OnlineServiceErrors.InitialIntialError ||
					exception.ErrorCode == OnlineServiceErrors.InitialAssemblyError ||
					exception.ErrorCode == OnlineServiceErrors.LocalFileIOError)
				{
                    error = TransferError.LocalError;
				}
				else if (exception.ErrorCode == OnlineServiceErrors.TransferError
						 )
				{
					error = TransferError.NetworkError;
				}
				else if (exception.ErrorCode == OnlineServiceErrors.TransferSessionExpirationError)
				{
					error = TransferError.NetworkError;
				}
				else
				{
					error = TransferError.Unknown;
				}

			}

			return error;
		}

        /// <summary>
        /// A null argument becomes a failed event args carrying a CloudServiceException that wraps
        /// ArgumentNullException, with the error left Unknown. For InitialIntialError the inner
        /// exception replaces the wrapper, so callers see the underlying cause.
        /// </summary>
        protected TransferResult GetResultFrom(CloudServiceEventArgs eventArgs)
        {
			TransferError transferError = TransferError.Unknown;
            if (eventArgs == null)
            {
                eventArgs = new CloudServiceEventArgs(false, false, new CloudServiceException(new ArgumentNullException("eventArgs"), "Can not get transfer result", "Can not get transfer result"));
            }
            else if (eventArgs.IsCancelled)
            {
				transferError = TransferError.Cancelled;
            }
            else
            {
                transferError = GetTranferErrorFromException(eventArgs.Exception);
            }
			Exception ex = null;
			if (eventArgs.Exception != null)
			{
				if (eventArgs.Exception.ErrorCode == OnlineServiceErrors.InitialIntialError)
				{
					ex = eventArgs.Exception.InnerException;
				}
				else
				{
					ex = eventArgs.Exception;
				}
			}
			return new TransferResult(eventArgs.IsSucceeded, transferError, ex);
        }

        /// <summary>
        /// Preference order: a network failure whose ErrCode is OnlineInsufficientSpace, then the
        /// first network failure, then the first failure of any kind, then the first non-null
        /// result, and otherwise null. For example, [success, local failure, network failure]
        /// yields the network failure.
        /// </summary>
        protected override TransferResult SelectResult(TransferResult[] results)
        {
            //Select the file fails first
            var failResults = from r in results
                              where r != null && r.IsSucceeded == false
                              select r;

            if (failResults.Any())
            {
                var networkFails = from r in failResults
                                   where r.TransferError == TransferError.NetworkError
                                   select r;
                if (networkFails.Any())
                {
                	var ret = networkFails.FirstOrDefault(r => r.ErrCode == ErrorCode.OnlineInsufficientSpace);
                    if (ret != null)
                    {
                        return ret;
                    }
                    return networkFails.First();
                }
                else
                {
					return failResults.First();
                }
            }
            else if (results.Any())
            {
                return results.FirstOrDefault(r => r != null);
            }
            

            return null;
        }

        /// <summary>
        /// A result is ignorable when it failed and its exception wraps an
        /// UnauthorizedAccessException, or a local I/O error as judged by IsLocalIOException.
        /// </summary>
        private bool IsResultIgnorable(TransferResult oneResult)
        {
            if (oneResult != null && oneResult.IsSucceeded == false
                && oneResult.Exception != null
                && (oneResult.Exception.InnerException is UnauthorizedAccessException 
                || IsLocalIOException(oneResult.Exception.InnerException)))
            {
                return true;
            }
            
                return false;
        }

        private bool CanIgnoreFile(TransferItem item)
        {
            var transItem = item.CustomData as CloudTransferItem;
            return transItem != null && IsResultIgnorable(transItem.Result);
        }

        /// <summary>
        /// Looks one level below its argument. It is true when ex.InnerException is an IOException
        /// whose own inner exception is not a WebException, so an IOException caused by a
        /// WebException does not count as local.
        /// </summary>
        private static bool IsLocalIOException(Exception ex)
        {
            return ex != null && ex.InnerException is System.IO.IOException && 
                !(ex.InnerException.InnerException!=null&&ex.InnerException.InnerException is System.Net.WebException);
        }

        protected ICloudService CloudService { get; private set; }

        readonly TimeSpan pauseSlice = TimeSpan.FromMilliseconds(300);
		const int pauseTime = 30000;
 		/// <summary>
 		/// Used only to apply the WebDav 404 rule in ShouldStopWholeTransfer.
 		/// </summary>
 		BackItUp.OnlineService.CloudStorageProvider cloudProvider;

		public TransferOnlineMachine(
            NorveTor.Cloud.IMyCloud cloud,
            int parallelCount, ITransferCallback callback,
            string machineName,
            string logName)
            : base(parallelCount, callback, machineName, logName)
        {
			this.cloudProvider = cloud.CloudProvider;
            //Functions in CloudService will be implemented by real CSP
            CloudService = cloud.CloudService;

        }

    }
    #endregion
}
