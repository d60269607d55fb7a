using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Progress is worked out from the Transferred fields over the Total fields; check the total
    /// for zero before dividing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDRestoreCallbackParam
    {
        /// <summary>
        /// the operation for the current item is success ?
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool    isSuccessFul;

        public int     nErrorCode;

        public long     llTotalSize;
        public long     llTransferredSize;
        public long     llTotalFileCount;
        public long     llTransferredFileCount;

        /// <summary>
        /// The current item's fullpath
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string   szItemFilePath;
    }
}
