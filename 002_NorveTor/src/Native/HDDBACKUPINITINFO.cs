using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Fixed-size inline strings; longer text is cut to the size shown, minus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDBACKUPINITINFO
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsArchive;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsNeedSecurityStream;
        /// <summary>
        /// Passed as a raw int; it carries the native compression number.
        /// </summary>
        public int nCompressLevel;

        /// <summary>
        /// Password, if no password please input NULL
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szPassword;
        /// <summary>
        /// Backup Name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szJobID;
        /// <summary>
        /// Holds at most 255 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szJobName;
        /// <summary>
        /// Output path e.g. G:\\BIURoot
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szTargetFolder;
        /// <summary>
        /// Input path, it can be multiple paths , It need to be separated by ";"e.g. C:\\DoNotDelete\\回收站\\ 清空;C:\\160MovieDIrectory
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szBackupFolder;
    }
}
