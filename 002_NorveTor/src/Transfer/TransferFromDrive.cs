/*
 * Restores a list of items through the native drive-restore module, which is held by a handle from
 * DriveRestoreNative.Initialize. Start builds one entry per item from its PathTo, runs the restore
 * and keeps the native error details for ErrorInfo. Stop asks the module to cancel, and
 * InternalDispose releases the handle.
 */
using System;using System.Linq;
using System.Collections.Generic;
using NorveTor.Native;

namespace NorveTor.Transfer
{
    class TransferFromDrive : TransferFrom
    {
        private DriveRestoreOptions options;
        private ExtensionErrorNative.Extension_ErrorInfo errorInfo;
        public ExtensionErrorNative.Extension_ErrorInfo ErrorInfo
        {
            get { return errorInfo; }
        }
        private IntPtr driveRestoreMgt = IntPtr.Zero;
        public TransferFromDrive(IList<TransferItem> transferList, DriveRestoreOptions restoreOptions)
            : base(transferList, null)
        {
            this.options = restoreOptions;
        }

        public override bool Start()
        {
            driveRestoreMgt = DriveRestoreNative.Initialize();
            // A zero handle means the module did not start, so nothing is restored.
            if (driveRestoreMgt == IntPtr.Zero)
                return false;

            RestoreFileEntry[] restoreList = _transferList.Select(ti=>
                new RestoreFileEntry()
                {
                    FilePath = ti.PathTo
                }).ToArray();

            errorInfo = new ExtensionErrorNative.Extension_ErrorInfo();
            int result = DriveRestoreNative.RestoreFilesWithResult(driveRestoreMgt, restoreList, restoreList.Count(), ref options, ref errorInfo);
            // Any nonzero status counts as failure; the details stay in errorInfo.
            if (result!=0)
                return false;
            return true;
        }

        public override bool Stop()
        {
            if (driveRestoreMgt != IntPtr.Zero)
            {
                DriveRestoreNative.CancelRestoreFiles(driveRestoreMgt);
            }
            return true;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            if (driveRestoreMgt != IntPtr.Zero)
            {
                DriveRestoreNative.Deinitialize(driveRestoreMgt);
                // Zeroing the handle makes a second dispose or a later Stop do nothing.
                driveRestoreMgt = IntPtr.Zero;
            }
        }
    }
}
