/*
 * Restores items through the native old-drive module, following the same pattern as the drive
 * restore. Start gets a handle, passes one entry per item built from its PathTo, and keeps any
 * error details for ErrorInfo. Stop cancels, and InternalDispose releases the handle.
 */
using System;using System.Linq;
using System.Collections.Generic;
using NorveTor.Native;
using NorveTor.Models;

namespace NorveTor.Transfer
{
    class TransferFromOldDrive : TransferFrom
    {
        private DriveRestoreOptions options;
        private ExtensionErrorNative.Extension_ErrorInfo errorInfo;
        public ExtensionErrorNative.Extension_ErrorInfo ErrorInfo
        {
            get { return errorInfo; }
        }
        private IntPtr driveRestoreMgt = IntPtr.Zero;
        public TransferFromOldDrive(IList<TransferItem> transferList, DriveRestoreOptions restoreOptions)
            : base(transferList, null)
        {
            this.options = restoreOptions;
        }

        public override bool Start()
        {
            driveRestoreMgt = OldDriveRestoreNative.Initialize();
            // A zero handle means the module did not start, so Start fails.
            if (driveRestoreMgt == IntPtr.Zero)
                return false;

            RestoreFileEntry[] restoreList = _transferList.Select(ti =>
                new RestoreFileEntry()
                {
                    FilePath = ti.PathTo
                }).ToArray();

            // A fresh error record is made on each Start, so ErrorInfo shows only the latest run.
            errorInfo = new Native.ExtensionErrorNative.Extension_ErrorInfo();
            int result = OldDriveRestoreNative.RestoreFilesWithResult(driveRestoreMgt, restoreList, restoreList.Count(), ref options, ref errorInfo);
            // Any nonzero status counts as failure.
            if (result != 0)
                return false;
            return true;
        }

        public override bool Stop()
        {
            if (driveRestoreMgt != IntPtr.Zero)
            {
                OldDriveRestoreNative.CancelRestoreFiles(driveRestoreMgt);
            }
            return true;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            if (driveRestoreMgt != IntPtr.Zero)
            {
                OldDriveRestoreNative.Deinitialize(driveRestoreMgt);
                // Zeroing the handle makes a second dispose or a later Stop do nothing.
                driveRestoreMgt = IntPtr.Zero;
            }
        }
    }
}
