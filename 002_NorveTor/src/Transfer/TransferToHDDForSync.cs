/*
 * Copies a list of files to a local disk on a background thread and reports each step to the
 * transfer callback. Start launches SyncThread, which calls HandleOneItem until _isCancelled is
 * set. HandleOneItem takes the first item, copies it and removes it. Once the list is empty it
 * calls Stop itself, which ends the loop and sends the end event. SyncCallback turns each
 * SyncEvent into the matching callback method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BackItUp.NLogger;
using Alphaleonis.Win32.Filesystem;

namespace NorveTor.Transfer
{
    public class TransferToHDDForSync : TransferTo
    {
        public enum SyncEvent
        {
            SyncEvent_Start,
            SyncEvent_End,
            SyncEvent_ItemStart,
            SyncEvent_ItemProgress,
            SyncEvent_ItemEnd
        }

        static ILog _logger = LogManager.GetLogger("SyncJob");
        const string LOG_TAG = "SyncJob";
        protected IList<TransferItem> _transferList = null;

        public TransferToHDDForSync(IList<TransferItem> transferList, ITransferCallback transferCallback)
            : base(null, transferCallback)
        {
            _transferList = transferList; 
        }

        public override bool Start()
        {
            _isCancelled = false;

            Thread transferThread = new Thread(new ThreadStart(SyncThread));
            transferThread.Name = "Sync Job thread";
            // As a background thread it does not keep the process alive.
            transferThread.IsBackground = true;//Exit with app

            transferThread.Start();

            // The start event is sent from the calling thread after the worker thread has started.
            SyncCallback(SyncEvent.SyncEvent_Start);

            return true;
        }

        public override bool Stop()
        {
            _isCancelled = true;

            return true;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
        }

        /// <summary>
        /// Either way out of the loop, a Stop from outside or an empty list, leads to one end
        /// event.
        /// </summary>
        void SyncThread()
        {
            _logger.Debug("[Sync][Sync TransformTo]Thread(Sync Job thread) starts");
            while (true)
            {
                if (_isCancelled == true) break;

                HandleOneItem();
            }

            _logger.Debug("[Sync][Sync TransformTo]Cancel Sync Job detect");
            SyncCallback(SyncEvent.SyncEvent_End);

            _logger.Debug("[Sync][Sync TransformTo]Thread(Sync Job thread) exits");
        }


        // Handle one item
        public void HandleOneItem()
        {
            // An empty list sets the cancel flag through Stop, so SyncThread exits at its next
            // check.
            if (_transferList.Count == 0)
            {
                Stop();

                return;
            }

            TransferItem transferItem = _transferList.First();

            TransferProgress transferProgress = null;
            TransferResult tfResult = null;
            SyncCallback(SyncEvent.SyncEvent_ItemStart, transferItem);

            try
            {
                string ParentDir = string.Empty;
                ParentDir = Path.GetDirectoryName(transferItem.PathTo);
                if (!Directory.Exists(ParentDir))
                {
                    Directory.CreateDirectory(ParentDir);
                }
                // Passing true overwrites any existing target file.
                File.Copy(transferItem.PathFrom, transferItem.PathTo, true);

                SyncCallback(SyncEvent.SyncEvent_ItemProgress, transferItem, transferProgress);
            }
            catch (Exception ex)
            {
                //Mute
                tfResult = new TransferResult(false, TransferError.LocalError, ex);
            }
            finally
            {
                // The item is removed in finally whether or not the copy failed. Otherwise a
                // failing item would stay first and be retried forever.
                if (tfResult == null)
                    tfResult = new TransferResult(true, TransferError.Ok, null);
                
                SyncCallback(SyncEvent.SyncEvent_ItemEnd, transferItem, null, tfResult);
                _transferList.Remove(transferItem);
            }
        }

        /// <summary>
        /// Exceptions thrown by the callback are caught and logged at debug level, so they cannot
        /// break the worker loop. The end event passes a null result.
        /// </summary>
        public void SyncCallback(
            SyncEvent eEvent,
            TransferItem tfItem = null,
            TransferProgress progress = null,
            TransferResult result = null
            )
        {
            try
            {
                switch (eEvent)
                {
                    case SyncEvent.SyncEvent_Start:
                        {
                            _transferCallback.OnTransferStart();
                            break;
                        }
                    case SyncEvent.SyncEvent_ItemStart:
                        {
                            _transferCallback.OnItemTransferStart(tfItem);

                            break;
                        }
                    case SyncEvent.SyncEvent_ItemProgress:
                        {
                            _transferCallback.OnItemTransferProgress(tfItem, progress); ;
                            break;
                        }
                    case SyncEvent.SyncEvent_ItemEnd:
                        {
                            _transferCallback.OnItemTransferEnd(tfItem, result);

                            break;
                        }
                    case SyncEvent.SyncEvent_End:
                        {
                            _transferCallback.OnTransferEnd(null);
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Error happens in SyncCallback", ex);
            }
        }
    }
}
