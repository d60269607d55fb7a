/*
 * Declares structures passed to the native backup, restore and optical-disc modules, laid out in
 * field order to match the native side. Strings are UTF-16: inline in HDDTRANSFERITEM, and as
 * pointers marked LPWStr in the others.
 */
using System;
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>One file handed to the HDD backup engine.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDTRANSFERITEM
    {
        public long llFileSize;
        /// <summary>
        /// The path is stored inline as a fixed buffer of 520 UTF-16 characters, terminator
        /// included, so the marshaller cuts off a longer path.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szSrcFile;
    }

    /// <summary>The paths a restore selects: lCount pointers to UTF-16 strings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HDDRestoreSelectedPaths
    {
        /// <summary>
        /// lCount has to agree with the number of string pointers pathList points to.
        /// </summary>
        public int lCount;
        public IntPtr pathList;
    }

    /// <summary>The texts of an optical-disc dialog.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShowDialogMessages
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Message1;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message2;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message3;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message4;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message5;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message6;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message7;
        [MarshalAs(UnmanagedType.LPWStr)] public string Message8;
    }

    public struct RestoreFileEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
    }

    /// <summary>The partition a drive restore writes.</summary>
    public struct PartionInfo
    {
        public long i64StartSector;
        public long i64NumofSectors;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szDriveLetter;
    }

    /// <summary>Extra error information of the drive-restore modules.</summary>
    public static class ExtensionErrorNative
    {
        public struct Extension_ErrorInfo
        {
            public int nErrorCode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string szExtensionString1;
        }

        public enum Extension_Errorcode
        {
            /// <summary>
            /// The later names take the values 1 to 5 in the order written, so inserting a name
            /// shifts every value after it.
            /// </summary>
            ERRORCODE_OK = 0,
            ERRORCODE_UNKNOWN,
            ERRORCODE_SOURCEDATA_CORRUPTED,
            ERRORCODE_RESTORE_DRIVE_VOLUME_VERIFY_ERROR,
            ERRORCODE_RESTORE_FSERR_BAD_BOOT,
            ERRORCODE_RESTORE_FSERR_READ_FAULT
        }
    }
}
