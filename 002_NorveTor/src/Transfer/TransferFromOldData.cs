/*
 * Restores items through the native old-data module. Start gets a handle, passes one entry per
 * item holding only its PathTo, and returns the module's result directly. Stop cancels, and
 * InternalDispose releases the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorveTor.Native;
using NorveTor.Models;

namespace NorveTor.Transfer
{
    class TransferFromOldData : TransferFrom
    {
        private RestoreOptions options;
        private IntPtr oldDataRestoreMgt = IntPtr.Zero;
        public TransferFromOldData(IList<TransferItem> transferList, RestoreOptions restoreOptions)
            : base(transferList, null)
        {
            this.options = restoreOptions;
        }

        public override bool Start()
        {
            oldDataRestoreMgt = OldDataRestoreNative.Initialize();
            // Without a handle, Start fails before any entry is built.
            if (oldDataRestoreMgt == IntPtr.Zero)
                return false;

            RestoreFileEntry[] restoreList = _transferList.Select(ti =>
                new RestoreFileEntry()
                {
                    FilePath = ti.PathTo
                }).ToArray();

            return OldDataRestoreNative.RestoreFiles(oldDataRestoreMgt,
                restoreList, restoreList.Count(), ref options);
        }

        public override bool Stop()
        {
            if (oldDataRestoreMgt != IntPtr.Zero)
            {
                OldDataRestoreNative.CancelRestoreFiles(oldDataRestoreMgt);
            }
            return true;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            if (oldDataRestoreMgt != IntPtr.Zero)
            {
                OldDataRestoreNative.Deinitialize(oldDataRestoreMgt);
                // Clearing the handle keeps later Stop or dispose calls from reaching the released
                // module.
                oldDataRestoreMgt = IntPtr.Zero;
            }
        }
    }
}
