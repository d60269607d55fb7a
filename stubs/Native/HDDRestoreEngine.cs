// Stand-in for the native HDD restore engine (HDDRestore_* of the engine DLL).
using System;

namespace NorveTor.Native
{
    public static class HDDRestoreNativeMethods
    {
        public static IntPtr HDDRestore_Create(IntPtr pUserData, IntPtr pfnCallback) { return IntPtr.Zero; }
        public static int HDDRestore_Init(IntPtr handle, ref HDDRestoreInitInfo info) { return -1; }
        public static int HDDRestore_Cancel(IntPtr handle) { return -1; }
        public static int HDDRestore_Destory(IntPtr handle) { return -1; }
    }
}
