/*
 * Runs a fixed pool of background worker threads that drain one shared queue of transfer items,
 * leaving the per-item work to subclasses through TransferItems, TransferItem and SelectResult.
 * Callers fill the queue with AddTransferItems and call Start; a manual-reset event wakes the
 * workers, and Stop sets a flag and signals the event so they leave their wait. The queue, the
 * stop flags and the per-thread arrays are guarded by one lock object that subclasses also use.
 * The first worker to run raises OnTransferStart, and the last to finish raises OnTransferEnd with
 * a result chosen across all threads.
 */
using BackItUp.NLogger;
using NorveTor.Transfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorveTor.Transfer
{
    #region TransferMachine

    internal abstract class TransferMachine
    {
        protected ILog _logger;
        /// <summary>
        /// Each of the parallelCount threads gets a slot in hasItems4Threads and results4Threads.
        /// The has-items slots start true, so no thread counts as idle before it has looked at the
        /// queue. Threads are only created here and are started by Start.
        /// </summary>
        public TransferMachine(int parallelCount,ITransferCallback callback,string machineName, string logName)
        {
			// With the start trigger at 1, only the first thread to run fires OnTransferStart. The
			// end trigger counts down from parallelCount, so only the last thread to exit fires
			// OnTransferEnd.
			this.startNotifyTrigger = 1;
			this.endNotifyTrigger = parallelCount;
            this._logger = LogManager.GetLogger(logName);
            this.transferCallback = callback;
			this.transferMachineName = machineName;
            this.transferThreads = new Thread[parallelCount];
			this.hasItems4Threads = new bool[parallelCount];
			this.results4Threads = new TransferResult[parallelCount];
			for (int i = 0; i < parallelCount; i++)
			{
				hasItems4Threads[i] = true;
				transferThreads[i] = new Thread(TransferProcedure);
				transferThreads[i].Name = string.Format("Tranfer machine thread for {0}-{1}", transferMachineName,i);
				transferThreads[i].IsBackground = true;
			}		
		}

        #region Public Thread
        /// <summary>
        /// The event is signalled only when the queue goes from empty to non-empty; workers reset
        /// it only when a pass leaves the queue empty. While stopped, items are queued but no
        /// thread is woken.
        /// </summary>
        public void AddTransferItems(IEnumerable<TransferItem> items)
        {
            lock (locker)
            {
                bool haveTransferItems = transferItems.Any();
                foreach (var item in items)
                {
                    transferItems.Enqueue(item);
                }
                if (!haveTransferItems && !IsStopped)
                {
                    transferWaiter.Set();
                }
            }
        }
      
        /// <summary>
        /// The inner wait loop in TransferProcedure does not check the stop flag. Without this
        /// signal, a worker would keep waiting until every thread reported an empty queue.
        /// </summary>
        public void Stop()
        {
            lock(locker)
            {
				isStopped = true;
				transferWaiter.Set();
			}
            
        }
        /// <summary>
        /// Each thread receives its index, which TransferProcedure uses as its slot in the
        /// per-thread arrays. The event is set if items are already waiting, so workers go straight
        /// to work.
        /// </summary>
        public void Start()
        {
            lock (locker)
            {
				isStopped = false;
				for(int i = 0;i<transferThreads.Length;i++)
				{
					transferThreads[i].Start(i);
				}
                if (transferItems.Any())
                {
                    transferWaiter.Set();
                }
            }
        }

        public bool IsStopWhenAllItemTransferred
		{
            get
			{
                lock (locker)
				{
					return this.isStopWhenAllItemTransferred;
				}
            }
            set
            {
                lock (locker)
                {
                    this.isStopWhenAllItemTransferred = value;
                }
            }
        }



        /// <summary>
        /// Reads under the lock because worker threads change the queue at the same time.
        /// </summary>
        protected bool HasFolderInTransferList()
        {
            lock (locker)
            {
                return transferItems.Any(tItem=>tItem.IsDir);
            }
        }

        #endregion
        private Queue<TransferItem> transferItems = new Queue<TransferItem>();
        // Lock to protect the item queue.
        protected object locker = new object();
        /// <summary>
        /// Manual-reset event: once set it stays set and wakes every waiting worker, until a worker
        /// resets it after finding the queue empty.
        /// </summary>
        ManualResetEvent transferWaiter = new ManualResetEvent(false);

		private int startNotifyTrigger;
		private int endNotifyTrigger;

        private Thread[] transferThreads;
        protected ITransferCallback transferCallback;
        /// <summary>
        /// threads have not item to transfer
        /// </summary>
		private bool[] hasItems4Threads;
		/// <summary>
		/// Holds each thread's final result by index, so SelectResult can choose one when the last
		/// thread finishes.
		/// </summary>
		private TransferResult[] results4Threads;

        /// <summary>
        /// The counters change under the lock, but the callbacks run after it is released, so
        /// callback code never runs while holding the shared lock.
        /// </summary>
        private void CallbackStartEnd(bool isStart,TransferResult result,int index)
		{
			bool needCallback = false;
			if (transferCallback != null)
			{
				if (isStart)
				{
					lock (this.locker)
					{
                        //only callback when all parallel threads started
						if (startNotifyTrigger != 0)
						{
							startNotifyTrigger--;
							if (startNotifyTrigger == 0)
							{
								needCallback = true;
							}
						}
					}

					if (needCallback)
					{
						transferCallback.OnTransferStart();
					}
				}
				else 
				{
					lock (this.locker)
					{
                        //only callback when all parallel threads end
                        results4Threads[index] = result;
                        // The result is stored before the countdown, so the last thread to finish
                        // sees every slot filled when SelectResult runs.
                        if (endNotifyTrigger != 0)
                        {
                            endNotifyTrigger--;
                            if (endNotifyTrigger == 0)
                            {
                                result = SelectResult(results4Threads);
                                needCallback = true;
                            }
                        }
					}

					if (needCallback)
					{
						transferCallback.OnTransferEnd(result);
					}
				}			
			}
		}
	
		/// <summary>
		/// Worker loop: wait for the event, run one TransferItems pass, and repeat. A worker exits
		/// when stopped, when IsStopWhenAllItemTransferred is set after a pass, or when every
		/// has-items slot is false during the 300 ms timed waits. On exit it reports its last
		/// result, which is null if it never ran a pass.
		/// </summary>
		private void TransferProcedure(object param)
		{
			int threadIndex = (int)param;
			CallbackStartEnd(true,null, threadIndex);
            TransferResult result = null;
			while (!IsStopped)
			{
				bool idleTransferThread = false;
                // Wait until we have work to do or are shutting down.
				while (!transferWaiter.WaitOne(300))
				{
                    lock (locker)
                    {
                        // A slot turns false here after a timeout on an empty queue, or on thread
                        // exit. The idle exit needs every slot false, so one thread that still
                        // sees items holds the others in the wait.
                        hasItems4Threads[threadIndex] = transferItems.Any();
                        if (hasItems4Threads.All(hasItems => hasItems == false))
                        {
							idleTransferThread = true;
                            break;
                        }
                        
                    }
				}

				if (idleTransferThread || IsStopped)
				{
					break;
				}
                //start do the transfer
                result = TransferItems();
                if (IsStopWhenAllItemTransferred)
				{
					break;
				}
                lock (locker)
                {
                    if (isStopped) 
                    {
						break;
					}
                    // Resetting only on an empty queue keeps the event set while work remains for
                    // the other workers.
                    if (!transferItems.Any())
                    {
                        transferWaiter.Reset();
                    }
                }
			}
			lock (locker)
			{
                // Clearing this slot on exit lets the remaining threads reach the all-idle check.
                if (hasItems4Threads[threadIndex])
				{
					hasItems4Threads[threadIndex] = false;
				}
			}
			CallbackStartEnd(false, result, threadIndex);
		}

        #region protected Method

        protected abstract TransferResult TransferItems();
        protected bool IsStopped
        {
            get
            {
                lock (locker)
                {
                    return isStopped;
                }
            }
        }

        protected abstract TransferResult TransferItem(TransferItem item);
        //Select a most proper result from the array process by the machine
        protected abstract TransferResult SelectResult(TransferResult[] results);
		/// <summary>
		/// Returns null instead of throwing on an empty queue; callers treat null as no more work.
		/// </summary>
		protected TransferItem PopItem()
		{
			lock (locker)
			{
                if (transferItems.Any())
                {
                   return transferItems.Dequeue();
                }
				return null;
			}
		}

        protected void PushItem(TransferItem item)
        {
            lock (locker)
            {
                transferItems.Enqueue(item);
            }
        }
      
        /// <summary>
        /// Puts the given items ahead of the ones already queued and keeps both orders. For
        /// example, with [C, D] queued and [A, B] given, the queue becomes [A, B, C, D]. The queue
        /// object is replaced, so every access to it must stay under the lock.
        /// </summary>
        protected void PushItems(IList<TransferItem> items)
        {
            lock (locker)
            {
                List<TransferItem> all = new List<TransferItem>(items);
                all.AddRange(transferItems.ToList());
                transferItems = new Queue<TransferItem>(all);
            }
        }

        

        /// <summary>
        /// Drains the whole queue in one locked step and returns it in dequeue order, head first.
        /// </summary>
        protected TransferItem[] PopNontransferItems()
        {
            lock (locker)
            {
                TransferItem[] oneArray = transferItems.ToArray<TransferItem>();
                transferItems.Clear();
                return oneArray;
            }
        }
        /// <summary>
        /// All returns true on an empty sequence, so this reports true when nothing is queued.
        /// </summary>
        protected bool IsAllItems(Func<TransferItem, bool> allFunc)
		{
			lock (locker)
			{
				return transferItems.All<TransferItem>(item=>allFunc(item));
			}
		}
        #endregion

        private bool isStopWhenAllItemTransferred;
        protected bool isStopped;
        protected string transferMachineName;
    }

    #endregion
}
