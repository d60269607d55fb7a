// Stand-ins for the drive-image and legacy-format restore modules (native DLLs of the old
// engine). Their formats are not available here: every restore reports the source as
// unsupported (a failed start with ERRORCODE_UNKNOWN), so the runners end with an error code.
using System;

namespace NorveTor.Native
{
    public static class DriveRestoreNative
    {
        public static IntPtr Initialize()
        {
            return new IntPtr(1);
        }

        public static int RestoreFilesWithResult(IntPtr mgt, RestoreFileEntry[] files, int count, ref DriveRestoreOptions options, ref ExtensionErrorNative.Extension_ErrorInfo errorInfo)
        {
            errorInfo.nErrorCode = (int)ExtensionErrorNative.Extension_Errorcode.ERRORCODE_UNKNOWN;
            errorInfo.szExtensionString1 = "Drive images are not supported";
            return 1;
        }

        public static void CancelRestoreFiles(IntPtr mgt)
        {
        }

        public static void Deinitialize(IntPtr mgt)
        {
        }
    }

    /// <summary>The module of the oldest drive images: it behaves as the drive-image module.</summary>
    public static class OldDriveRestoreNative
    {
        public static IntPtr Initialize()
        {
            return DriveRestoreNative.Initialize();
        }

        public static int RestoreFilesWithResult(IntPtr mgt, RestoreFileEntry[] files, int count, ref DriveRestoreOptions options, ref ExtensionErrorNative.Extension_ErrorInfo errorInfo)
        {
            return DriveRestoreNative.RestoreFilesWithResult(mgt, files, count, ref options, ref errorInfo);
        }

        public static void CancelRestoreFiles(IntPtr mgt)
        {
        }

        public static void Deinitialize(IntPtr mgt)
        {
        }
    }

    public static class OldDataRestoreNative
    {
        /// <summary>The old-data module cannot be loaded: the runner ends with Failed.</summary>
        public static IntPtr Initialize()
        {
            return IntPtr.Zero;
        }

        public static bool RestoreFiles(IntPtr mgt, RestoreFileEntry[] files, int count, ref RestoreOptions options)
        {
            return false;
        }

        public static void CancelRestoreFiles(IntPtr mgt)
        {
        }

        public static void Deinitialize(IntPtr mgt)
        {
        }
    }
}
