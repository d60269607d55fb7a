/*
 * Feeds a native disk backup engine with files read from a file store and records where each
 * file's data was written. Start creates and initialises the engine handle, then queues the first
 * batch. HDDBackupCallback receives engine events, forwards start, progress and end notifications
 * to the transfer callback, and queues the next batch whenever fewer than 20 queued items are
 * still unfinished. Per-file placement (owner file index, offset, size, compression flag) builds
 * up in _cachedTransferFileInfo, keyed by lower-cased source path, and is written to the JSON
 * store with the CRC when the item ends. Stop, Dispose and the handle methods coordinate through a
 * lock on this instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveTor.Native;
using NorveTor.Runner;
using NorveTor.JsonModel;
using NorveTor.Error;

namespace NorveTor.Transfer
{
    public class TransferToHDD : TransferTo
    {

        /// <summary>
        /// Each refill asks the store for at most this many items.
        /// </summary>
        const int BATCH_INSERT_COUNT = 1000;
        
        /// <summary>
        /// IntPtr.Zero means no engine exists. The handle is created in NativeInit, released in
        /// NativeUnit, and read by Stop and the insert path.
        /// </summary>
        IntPtr _mgtHandle;
        HDDBACKUPINITINFO _backupInitInfo;
        string _nbiFilePath;
        string _nbixFilePath;
        /// <summary>
        /// Owner files reported by the engine, in order of first report. A file's position in this
        /// list becomes the UID stored for its data pieces, so the entries must keep their order.
        /// </summary>
        IList<string> _nbaList;
        IJsonFileStore _jsFileStore;

        /// <summary>
        /// Records are created when an item is queued (holding its database id), filled by
        /// SetDataItem, and removed by SetItemEnd once written to the JSON store. The dictionary is
        /// locked because the callback path and the insert path both change it.
        /// </summary>
        Dictionary<string, SimpleTransferFile> _cachedTransferFileInfo = new Dictionary<string, SimpleTransferFile>();
        /// <summary>
        /// The delegate whose function pointer goes to the native engine is held in this field so
        /// it stays reachable for the garbage collector while native code may still call it.
        /// </summary>
        HDDBackup_Callback _fnCallback = (IntPtr arg1, HDDBackupEvent arg2, IntPtr arg3, ref HDDCALLBACKINFO arg4) => 0;


        /// <summary>
        /// Items queued minus items reported finished. Each batch adds its count, and each finished
        /// ItemEnd or ItemBackedUpPartially subtracts one. Example: after a 1000-item batch, 981
        /// ends leave 19, which is below 20 and requests the next batch.
        /// </summary>
        int remainingItem;
        /// <summary>
        /// Set once end of input has been signalled to the engine; after that, no more batches are
        /// requested.
        /// </summary>
        bool isAllItemsInserted;
        ErrorCode _lastError;
        string _extraErrMsg = string.Empty;

        public TransferToHDD(HDDBACKUPINITINFO backupInitInfo, string nbiFilePath, string nbixFilePath, 
            IFileStore transferFileStore, IList<string> nbaList, IJsonFileStore jsFileStore, ITransferCallback transferCallback) : base(transferFileStore, transferCallback)
        {
            _backupInitInfo = backupInitInfo;
            _mgtHandle = IntPtr.Zero;
            _nbiFilePath = nbiFilePath;
            _nbixFilePath = nbixFilePath;
            _nbaList = nbaList;
            _jsFileStore = jsFileStore;
        }

        /// <summary>
        /// Returns true once the engine is initialised and the first batch is queued; later batches
        /// are queued from HDDBackupCallback. A cancel between init and queueing returns false and
        /// leaves the engine created, and Dispose releases it.
        /// </summary>
        public override bool Start()
        {
            if (!NativeInit())
            {
                return false;
            }

            if (_isCancelled)
            {
                return false;
            }


            if (!NativeAddFiles())
            {
                return false;
            }
            
            return true;
        }

        public override bool Stop()
        {
            // The lock stops NativeInit or NativeUnit from replacing or destroying the handle
            // between the zero check and HDDBackup_Cancel.
            lock (this)
            {
                base.Stop();
                if (_mgtHandle != IntPtr.Zero)
                {
                    HDDBackupNativeMethods.HDDBackup_Cancel(_mgtHandle);
                }
            }

            return true;
        }

        protected override void InternalDispose()
        {
            // The engine handle is destroyed before the base cleanup runs.
            NativeUnit();
            base.InternalDispose();
        }

        private bool NativeInit()
        {
            int res = 0;
            lock (this)
            {
                // An engine left over from an earlier Start is destroyed first, so only one handle
                // exists at a time.
                if (_mgtHandle != IntPtr.Zero)
                {
                    NativeUnit();
                }

                // If the delegate were collected while the engine still held the pointer, the
                // engine would call into freed code.
                _fnCallback = new HDDBackup_Callback(HDDBackupCallback);
                var pFunction = Marshal.GetFunctionPointerForDelegate(_fnCallback);

                // A null user-data pointer is passed; the callback reaches this instance through
                // the bound delegate instead.
                _mgtHandle = HDDBackupNativeMethods.HDDBackup_Create(IntPtr.Zero, pFunction);
                if (_mgtHandle == IntPtr.Zero)
                {
                    return false;
                }

                // A nonzero status from HDDBackup_Init makes NativeInit return false. The handle
                // stays set, and NativeUnit releases it later.
                res = HDDBackupNativeMethods.HDDBackup_Init(_mgtHandle, ref _backupInitInfo);

            }
            return res == 0;
        }

        private void NativeUnit()
        {
            lock (this)
            {
                // Once the handle is zero, repeated calls do nothing.
                if (_mgtHandle != IntPtr.Zero)
                {
                    HDDBackupNativeMethods.HDDBackup_Destory(_mgtHandle);
                }
                _mgtHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Asks the engine to roll back the run. It is called from the End event when the run was
        /// cancelled or failed, and returns false when no engine exists.
        /// </summary>
        private bool NativeUndo()
        {
            if (_mgtHandle == IntPtr.Zero)
            {
                return false;
            }
            return HDDBackupNativeMethods.HDDBackup_Undo(_mgtHandle) == 0;
        }

        private bool NativeAddFiles()
        {
            if (_mgtHandle == IntPtr.Zero || _transferFileStore == null)
            {
                return false;
            }

            // Starts reading the store and queues only the first batch; later batches come from
            // the callback as items finish.
            _transferFileStore.GetItemsStart(true);
            return InsertItemToHDDBackupNative();

        }

        /// <summary>
        /// Queues up to one batch of items. Once the store reports read end, or once cancelled, it
        /// signals end of input together with the index file paths, and after that it does nothing.
        /// Any exception makes it return false.
        /// </summary>
        private bool InsertItemToHDDBackupNative()
        {
            try
            {
                if (isAllItemsInserted)
                {
                    return true;
                }

                if (_transferFileStore == null)
                {
                    return false;
                }

                // This lock is shared with SetItemEnd and SetDataItem, which run on the callback
                // path and change the same dictionary.
                lock (_cachedTransferFileInfo)
                {
                    IList<TransferItem> items = _transferFileStore.GetNextTransferItems(BATCH_INSERT_COUNT);
                    if (items != null && items.Count > 0)
                    {
                        remainingItem += items.Count;
                        foreach (TransferItem item in items)
                        {
                            // A cancel stops queueing in the middle of a batch. The end-of-input
                            // signal below still follows, because _isCancelled is checked there
                            // too.
                            if (_isCancelled)
                            {
                                break;
                            }
                            HDDTRANSFERITEM hddItem = new HDDTRANSFERITEM();
                            hddItem.llFileSize = item.Size;
                            hddItem.szSrcFile = item.PathFrom;

                            //store dbId id cached list
                            SimpleTransferFile fileData = new SimpleTransferFile();
                            fileData.dbId = item.FileStoreDbID;
                            // The key is lower-cased so the path the engine reports finds the
                            // entry regardless of letter case. Dictionary.Add throws on a path
                            // already present; the catch turns that into a false return, and items
                            // earlier in the batch stay queued.
                            _cachedTransferFileInfo.Add(item.PathFrom.ToLower(), fileData);


                            HDDBackupNativeMethods.HDDBackup_AddTransferItem(_mgtHandle, ref hddItem);


                        }
                        

                    }


                }

                // This check runs after every batch, including one that returned no items. Once
                // the store is exhausted or the run is cancelled, the engine is told input is
                // complete and receives the two index file paths, which later come back as ItemEnd
                // events.
                if (_transferFileStore.IsReadEnd || _isCancelled)
                {
                    isAllItemsInserted = true;
                    HDDBackupNativeMethods.HDDBackup_AddTransferItemEnd(_mgtHandle, _nbiFilePath, _nbixFilePath);
                }

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Maps engine events to ITransferCallback notifications and bookkeeping, and returns 0 to
        /// the engine for every event, including unhandled ones.
        /// </summary>
        public int HDDBackupCallback(IntPtr pUserData, HDDBackupEvent eEvent, IntPtr lpParam1, ref HDDCALLBACKINFO lpParam2)
        {
            switch (eEvent)
            {
                #region ******* Backup *******
                case HDDBackupEvent.HDDBackupEvent_Start:
                    {
                        _transferCallback.OnTransferStart();
                        break;
                    }

                case HDDBackupEvent.HDDBackupEvent_ItemStart:
                    {
                        TransferItem item = new TransferItem()
                        {
                            PathFrom = lpParam2.szFilePath,
                            Size = lpParam2.llItemSize
                        };

                        if (item != null)
                        {
                            _transferCallback.OnItemTransferStart(item);
                        }
                        break;
                    }
                case HDDBackupEvent.HDDBackupEvent_ItemProgress:
                    {
                        TransferItem item = new TransferItem()
                        {
                            PathFrom = lpParam2.szFilePath,
                            Size = lpParam2.llItemSize
                        };

                        if (item != null)
                        {
                            // The first argument is the engine's compressed size and the second is
                            // the item size, so 400 of 1000 bytes reports as 400 against 1000. The
                            // third argument is 0.
                            TransferProgress progress = new TransferProgress(lpParam2.ll64CompressedSize, lpParam2.llItemSize, 0);

                            _transferCallback.OnItemTransferProgress(item, progress);
                        }
                        break;
                    }

                case HDDBackupEvent.HDDBackupEvent_ItemBackedUpPartially:
                    {
                        // The owner file is added before SetDataItem so that SetDataItem's index
                        // lookup finds it; otherwise a piece written to a newly reported owner
                        // file would not be recorded.
                        AddNewNba(lpParam2.szOwnerFile);
                        SetDataItem(lpParam2);
                        // An item counts as finished when it is complete or has failed. Only then
                        // is its record written, its end reported and remainingItem lowered.
                        if (lpParam2.isCompeleted || !lpParam2.isSuccessFul)
                        {
                            SetItemEnd(lpParam2);

                            TransferItem item = new TransferItem()
                            {
                                PathFrom = lpParam2.szFilePath,
                                Size = lpParam2.llItemSize
                            };


                            if (item != null)
                            {
                                TransferResult transferResult = new TransferResult(lpParam2.isSuccessFul, TransferError.Ok, null);
                                // The success flag comes from the engine. The error code,
                                // converted from the engine's own code, replaces the Ok given to
                                // the constructor.
                                transferResult.ErrCode = NBErrorCodeConverter.Convert((NBEngineLib.NB_ERROR_CODE)lpParam2.nErrorCode);

                                _transferCallback.OnItemTransferEnd(item, transferResult);
                            }

                            remainingItem--;
                            // Example of a refill: 1000 queued, 981 finished gives 19, so up to
                            // 1000 more are queued and the count becomes 1019. After end of input,
                            // isAllItemsInserted stops further calls.
                            if (!isAllItemsInserted && remainingItem < 20 && !InsertItemToHDDBackupNative())
                            {
                                // A batch that cannot be queued fails the run instead of leaving
                                // the engine waiting for more input.
                                _lastError = ErrorCode.UnknownError;
                                Stop();
                            }

                        }

                        break;
                    }

                case HDDBackupEvent.HDDBackupEvent_VolumeFinished:
                    {
                        //add new nba file
                        AddNewNba(lpParam2.szOwnerFile);
                        break;
                    }

                case HDDBackupEvent.HDDBackupEvent_AllFileBackedup:
                    {
                        TransferResult result = new TransferResult(true, TransferError.Ok, null);

                        // A null item reports that all files are done, as opposed to one file
                        // ending.
                        _transferCallback.OnItemTransferEnd(null, result);

                        break;

                    }

                case HDDBackupEvent.HDDBackupEvent_ItemEnd:
                    {
                        // Unlike the partial event, this event does not add the owner file, so
                        // SetDataItem records the piece only if its owner file was already
                        // reported.
                        SetDataItem(lpParam2);
                        if (lpParam2.isCompeleted || !lpParam2.isSuccessFul)
                        {
                            SetItemEnd(lpParam2);


                            TransferItem item = new TransferItem()
                            {
                                PathFrom = lpParam2.szFilePath,
                                Size = lpParam2.llItemSize
                            };



                            // The two index files, compared case-insensitively, get no per-item
                            // notification but still lower remainingItem below.
                            if (string.Compare(lpParam2.szFilePath, _nbiFilePath, true) == 0 || string.Compare(lpParam2.szFilePath, _nbixFilePath, true) == 0)
                            {
                                item = null;
                            }

                            if (item != null)
                            {

                                TransferResult transferResult = new TransferResult(lpParam2.isSuccessFul, TransferError.Ok, null);
                                transferResult.ErrCode = NBErrorCodeConverter.Convert((NBEngineLib.NB_ERROR_CODE)lpParam2.nErrorCode);

                                _transferCallback.OnItemTransferEnd(item, transferResult);
                            }

                            
                            remainingItem--;
                            if (!isAllItemsInserted && remainingItem < 20 && !InsertItemToHDDBackupNative())
                            {
                                // A batch that cannot be queued fails the run instead of leaving
                                // the engine waiting for more input.
                                _lastError = ErrorCode.UnknownError;
                                Stop();
                            }

                        }

                        break;
                    }

                case HDDBackupEvent.HDDBackupEvent_End:
                    {
                        TransferResult result = new TransferResult(lpParam2.isSuccessFul, TransferError.Ok, null);
                        result.ErrCode = NBErrorCodeConverter.Convert((NBEngineLib.NB_ERROR_CODE)lpParam2.nErrorCode);

                        // The rollback is requested before OnTransferEnd, so the caller is
                        // notified only after HDDBackup_Undo returns.
                        if (_isCancelled || result.ErrCode != ErrorCode.Ok)
                        {
                            NativeUndo();
                        }

                        // An error recorded during the run (a database error with its message, or
                        // a batch that could not be queued) replaces the final result.
                        if (_lastError != 0)
                        {
                            result.ErrCode = _lastError;
                            result.IsSucceeded = false;
                            result.ExtraErrMsg = _extraErrMsg;
                        }


                        _transferCallback.OnTransferEnd(result);
                        break;
                    }

                    #endregion
            }
            return 0;
        }




        /// <summary>
        /// Adds an owner file once, ignoring null, empty or already-listed names, so each name
        /// keeps the index it got first. It locks this instance, the same lock Stop and the handle
        /// methods use.
        /// </summary>
        void AddNewNba(string nbaFile)
        {
            if (string.IsNullOrEmpty(nbaFile))
            {
                return;
            }

            lock (this)
            {
                if (_nbaList.IndexOf(nbaFile) == -1)
                {
                    _nbaList.Add(nbaFile);
                }
            }
        }

        /// <summary>
        /// Finishes a file's record: copies the engine's CRC, writes the record to the JSON store
        /// under the lower-cased path and drops it from the cache. A path with no cached record
        /// writes nothing, but the store's error state is still checked. A store error is recorded
        /// with its message and stops the run, and the End event then reports it.
        /// </summary>
        private void SetItemEnd(HDDCALLBACKINFO lpParam2)
        {
            lock (_cachedTransferFileInfo)
            {
                string key = lpParam2.szFilePath.ToLower();
                SimpleTransferFile fileData = null;

                if (_cachedTransferFileInfo.ContainsKey(key))
                {
                    fileData = _cachedTransferFileInfo[key];
                    fileData.CRC = lpParam2.dwCRC;
                    _jsFileStore.AddTransferFile(key, fileData);
                    _cachedTransferFileInfo.Remove(key);
                }

                if (_jsFileStore.LastError != 0)
                {
                    _lastError = ErrorCode.DatabaseOperationError;
                    _extraErrMsg = JobError.GetDatabaseErrorString(_jsFileStore.LastError);
                    Stop();
                }

            }
        }

        /// <summary>
        /// Records one piece of a file under the index of its owner file. Example: with _nbaList
        /// holding x and y and owner y, the index is 1; a Data entry whose UID converts to 1 is
        /// updated, otherwise a new one is added. Flag, size and start offset are then overwritten.
        /// A path not queued from the store gets a new record with no database id.
        /// </summary>
        private void SetDataItem(HDDCALLBACKINFO lpParam2)
        {
            lock (_cachedTransferFileInfo)
            {

                int nbaIndex = _nbaList.IndexOf(lpParam2.szOwnerFile);
                if (nbaIndex == -1)
                {
                    return;
                }
                string keyFilePath = lpParam2.szFilePath.ToLower();
                SimpleTransferFile fileData = null;

                if (!_cachedTransferFileInfo.ContainsKey(keyFilePath))
                {
                    fileData = new SimpleTransferFile();
                    _cachedTransferFileInfo[keyFilePath] = fileData;
                }
                else
                {
                    fileData = _cachedTransferFileInfo[keyFilePath];
                }

                Data data = null;
                for (int i = 0; i < fileData.Data.Count; i++)
                {
                    if (Convert.ToInt32(fileData.Data[i].UID) == nbaIndex)
                    {
                        data = fileData.Data[i];
                        break;
                    }

                }


                if (data == null)
                {
                    data = new Data();
                    fileData.Data.Add(data);
                }

                data.UID = nbaIndex.ToString();
                data.Flag = lpParam2.isCompressed ? 1 : 0;
                data.Size = lpParam2.ll64CompressedSize;
                data.Pos = lpParam2.ll64StartOffset;

            }


        }
    }
}
