using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Layout must match the native struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDCALLBACKINFO
    {
        /// <summary>
        /// the operation for the current item is success ?
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool    isSuccessFul;

        /// <summary>
        /// the operation for the current item has been finished ?
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool    isCompeleted;

        /// <summary>
        /// The item is compressed?
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool    isCompressed;

        /// <summary>
        /// Native error code, valid when isSuccessFul is false.
        /// </summary>
        public int        nErrorCode;

        /// <summary>
        /// The CRC value
        /// </summary>
        public uint       dwCRC;

        /// <summary>
        /// The current item's file size before compressed, this field be filled when backup item finished,
        /// and the current volume's file doesn't maintain the backup archive's header(永远为0) 
        /// </summary>
        public long         llItemSize;

        /// <summary>
        /// The current item's file data start offset in the hole stream file
        /// </summary>
        public long         ll64StartOffset;

        /// <summary>
        /// The current item's file size after compressed, this field be filled when backup item finished
        /// </summary>
        public long         ll64CompressedSize;

        /// <summary>
        /// The current item's name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string     szFilePath;

        /// <summary>
        /// The current item's source path is a link, and szFilePath is the real file path
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string     szOwnerFile;
    }
}
