/*
 * Restores files from a hard-disk backup through a native restore object and turns its callback
 * events into ITransferCallback calls. Start creates and initializes the native object through
 * NativeInit, which registers HDDRestoreCallback as a function pointer. After that, the native
 * side reports progress by calling that method with an event code and two parameter blocks. Stop
 * asks the native object to cancel, and Dispose destroys it through NativeUnit. The handle in
 * _mgtHandle and the delegate in _fnCallback are shared by these steps, so Stop has nothing to
 * cancel until NativeInit has run.
 */
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Native;
using NBEngineLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NorveTor.Transfer
{
    public class TransferFromHDD : TransferFrom
    {
        /// <summary>
        /// Native restore object. IntPtr.Zero means none exists, and Stop, NativeInit and
        /// NativeUnit all test for that before calling into it.
        /// </summary>
        IntPtr _mgtHandle = IntPtr.Zero;
        HDDRestoreInitInfo _restoreInitInfo;
        ILog _logger;

        /// <summary>
        /// Holds the delegate whose function pointer the native side calls. Keeping it in a field
        /// keeps it from being collected while that pointer is in use. NativeInit replaces the
        /// initial no-op lambda.
        /// </summary>
        public HDDRESTORECALLBACKFUNC _fnCallback = (IntPtr userData, HDDRestoreCallbackEvent callbackEvent, IntPtr param1, ref HDDRestoreCallbackParam param2) => 0;
        public TransferFromHDD(HDDRestoreInitInfo restoreInitInfo, IList<TransferItem> transferList, ITransferCallback transferCallback, ILog logger)
            : base(transferList, transferCallback)
        {
            _logger = logger;
            _restoreInitInfo  = restoreInitInfo;
        }

        /// <summary>
        /// A failed native setup is reported to the callback as a transfer end with
        /// ErrorCode.UnknownError, and Start returns false. On success Start returns true at once,
        /// and later events come through the registered callback.
        /// </summary>
        public override bool Start()
        {
            _logger.Debug("TransferFromHDD Start");
            if (NativeInit() == false)
            {
                _logger.Debug("TransferFromHDD NativeInit Failed");
                TransferResult tfRet = new TransferResult(false, TransferError.Unknown, null);
                tfRet.ErrCode = ErrorCode.UnknownError;
                _transferCallback.OnTransferEnd(tfRet);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Cancels only when a native object exists, and always returns true. The handle stays set
        /// until NativeUnit destroys it.
        /// </summary>
        public override bool Stop()
        {
            _logger.Debug("TransferFromHDD Stop");
            if(_mgtHandle != IntPtr.Zero)
            {
                HDDRestoreNativeMethods.HDDRestore_Cancel(_mgtHandle);
            }
            return true;
        }

        protected override void InternalDispose()
        {
            _logger.Debug("TransferFromHDD InternalDispose");
            NativeUnit();
            base.InternalDispose();
        }

        /// <summary>
        /// Destroys any earlier native object first, so a second Start does not leave one behind.
        /// Returns true only when HDDRestore_Init returns 0. If Create succeeds but Init fails, the
        /// handle is kept until NativeUnit releases it.
        /// </summary>
        bool NativeInit()
        {
            if (_mgtHandle != IntPtr.Zero) NativeUnit();

            _fnCallback = new HDDRESTORECALLBACKFUNC(HDDRestoreCallback);
            IntPtr pfnCallback = Marshal.GetFunctionPointerForDelegate(_fnCallback);

            _mgtHandle = HDDRestoreNativeMethods.HDDRestore_Create(IntPtr.Zero, pfnCallback);
            if (_mgtHandle == IntPtr.Zero)
            {
                _logger.Debug("TransferFromHDD HDDRestore_Create Failed");
                return false;
            }
            int ret = HDDRestoreNativeMethods.HDDRestore_Init(_mgtHandle, ref _restoreInitInfo);
            _logger.DebugFormat("TransferFromHDD HDDRestore_Init Return:{0}", ret);
            return ret == 0 ? true : false;
        }

        /// <summary>
        /// Clears the handle after destroying it, so repeated calls from NativeInit and Dispose
        /// destroy the native object only once.
        /// </summary>
        void NativeUnit()
        {
            if (_mgtHandle != IntPtr.Zero)
            {
                HDDRestoreNativeMethods.HDDRestore_Destory(_mgtHandle);
            }
            _mgtHandle = IntPtr.Zero;
        }

        /// <summary>
        /// The native side calls this for each restore event. Listed events are mapped to the
        /// matching ITransferCallback method, other events are ignored, and the result is always 0.
        /// </summary>
        public int HDDRestoreCallback(IntPtr pUserData,
            HDDRestoreCallbackEvent eEvent,
            IntPtr lpParam1,
            ref HDDRestoreCallbackParam lpParam2)
        {
            switch (eEvent)
            {
                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_Start:
                    _transferCallback.OnTransferStart((int)lpParam2.llTotalFileCount, lpParam2.llTotalSize);
                    break;
                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_ItemStart:
                    _logger.DebugFormat("HDDRestoreCallbackEvent_ItemStart, File:{0}",
                        lpParam2.szItemFilePath);

                    // For item start and progress, the size comes from llTotalSize. For item end
                    // below, it comes from llTransferredSize.
                    TransferItem item = new TransferItem()
                    {
                        PathFrom = lpParam2.szItemFilePath,
                        Size = lpParam2.llTotalSize,
                    };
                    _transferCallback.OnItemTransferStart(item);
                    break;
                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_ItemProgress:
                    _logger.DebugFormat("HDDRestoreCallbackEvent_ItemProgress, File:{0}, TransferredSize:{1}, ItemSize: {2}",
                        lpParam2.szItemFilePath,
                        lpParam2.llTransferredSize,
                        lpParam2.llTotalSize);

                    TransferItem item1 = new TransferItem()
                    {
                        PathFrom = lpParam2.szItemFilePath,
                        Size = lpParam2.llTotalSize,
                    };
                    if (item1 != null)
                    {
                        TransferProgress progress = new TransferProgress(lpParam2.llTransferredSize, lpParam2.llTotalSize);
                        _transferCallback.OnItemTransferProgress(item1, progress);
                    }
                    break;
                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_ItemEnd:
                    _logger.DebugFormat("HDDRestoreCallbackEvent_ItemEnd, File:{0}, Size={1}, isSuccessFul:{2}, nErrorCode:{3}",
                        lpParam2.szItemFilePath,
                        lpParam2.llTransferredSize,
                        lpParam2.isSuccessFul,
                        lpParam2.nErrorCode);
                    TransferItem item2 = new TransferItem()
                    {
                        PathFrom = lpParam2.szItemFilePath,
                        Size = lpParam2.llTransferredSize,
                    };
                    // TransferError is always Ok here. Success comes from isSuccessFul, and
                    // ErrCode is the native nErrorCode converted to the app's ErrorCode.
                    TransferResult tfResult = new TransferResult(lpParam2.isSuccessFul, TransferError.Ok, null);
                    tfResult.IsSucceeded = lpParam2.isSuccessFul;
                    tfResult.ErrCode = NBErrorCodeConverter.Convert((NB_ERROR_CODE)lpParam2.nErrorCode);
                    _transferCallback.OnItemTransferEnd(item2, tfResult);
                    break;

                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_Conflict:
                    try
                    {
                        // Conflict data lives in the structure behind lpParam1, not in lpParam2.
                        // It is copied out, edited, and written back at the end so the native side
                        // can read the answer.
                        HDDRestoreConflictParam param = (HDDRestoreConflictParam)Marshal.PtrToStructure(lpParam1, typeof(HDDRestoreConflictParam));
                        _logger.DebugFormat("HDDRestoreCallbackEvent_Conflict, File:{0}",
                            param.theFilePath);

                        UInt32 low, high;
                        high = (UInt32)param.oldFileTime.dwHighDateTime;
                        low = (UInt32)param.oldFileTime.dwLowDateTime;
                        // Rebuilds the 64-bit FILETIME from its two 32-bit halves: high 1 and low
                        // 5 give (1 << 32) + 5 = 4294967301.
                        UInt64 ulTime = (UInt64)high << 32;
                        ulTime += low;

                        UInt32 low1, high1;
                        high1 = (UInt32)param.newFileTime.dwHighDateTime;
                        low1 = (UInt32)param.newFileTime.dwLowDateTime;
                        UInt64 ulTime1 = (UInt64)high1 << 32;
                        ulTime1 += low1;

                        // DateTime.FromFileTime turns the 100-nanosecond count since 1601 UTC into
                        // local time. original gets the old file's time and size, and replacement
                        // gets the new file's.
                        TransferItem original = new TransferItem()
                        {
                            PathFrom = param.theFilePath,
                            ItemModifyTime = DateTime.FromFileTime((long)ulTime),
                            Size = param.oldFileSize
                        };

                        TransferItem replacement = new TransferItem()
                        {
                            PathFrom = param.theFilePath,
                            ItemModifyTime = DateTime.FromFileTime((long)ulTime1),
                            Size = param.newFileSize
                        };

                        // No is preset, so any FileConflictAction not matched below keeps that
                        // answer.
                        param.userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_No;
                        FileConflictAction conflictAction = _transferCallback.OnItemTransferHandleConflict(original, replacement);
                        switch(conflictAction)
                        {
                            case FileConflictAction.FCA_ReplaceAll:
                                param.userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_ReplaceAll;
                                break;
                            case FileConflictAction.FCA_Replace:
                                param.userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_Yes;
                                break;
                            case FileConflictAction.FCA_NotReplace:
                                param.userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_No;
                                break;
                            case FileConflictAction.FCA_Cancel:
                                param.userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_Cancel;
                                break;
                            default:
                                break;
                        }
                        _logger.DebugFormat("HDDRestoreCallbackEvent_Conflict, User Selected:{0}",
                            param.userOption);
                        // Writes the edited copy back to lpParam1. The false argument skips
                        // freeing data that the old contents point to.
                        Marshal.StructureToPtr(param, lpParam1, false);
                    }
                    catch(Exception ex)
                    {
                        // The failure is logged and not rethrown, so no exception escapes into the
                        // native caller. The answer may then not have been written back.
                        _logger.Error("HDDRestoreCallbackEvent_Conflict, Failed", ex);
                    }
                    break;
                case HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_End:
                    _logger.DebugFormat("HDDRestoreCallbackEvent_End, ErrorCode={0}", lpParam2.nErrorCode);
                    TransferResult tfResult1 = new TransferResult(lpParam2.isSuccessFul, TransferError.Ok, null);
                    tfResult1.ErrCode = NBErrorCodeConverter.Convert((NB_ERROR_CODE)lpParam2.nErrorCode);
                    _transferCallback.OnTransferEnd(tfResult1);
                    break;
                default:
                    break;
            }
            return 0;
        }


    }
}
