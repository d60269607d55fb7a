// Stand-in for the native HDD backup engine (HDDBackup_* of the engine DLL).
using System;

namespace NorveTor.Native
{
    public static class HDDBackupNativeMethods
    {
        public static IntPtr HDDBackup_Create(IntPtr pUserData, IntPtr pfnCallback) { return IntPtr.Zero; }
        public static int HDDBackup_Init(IntPtr handle, ref HDDBACKUPINITINFO info) { return -1; }
        public static int HDDBackup_AddTransferItem(IntPtr handle, ref HDDTRANSFERITEM item) { return -1; }
        public static int HDDBackup_AddTransferItemEnd(IntPtr handle, string nbiFilePath, string nbixFilePath) { return -1; }
        public static int HDDBackup_Cancel(IntPtr handle) { return -1; }
        public static int HDDBackup_Undo(IntPtr handle) { return -1; }
        public static int HDDBackup_Destory(IntPtr handle) { return -1; }
    }
}
