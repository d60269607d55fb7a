using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Times are UTC FILETIME values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDRestoreConflictParam
    {
        /// <summary>
        /// the fullpath for the conflicted at the exsting path
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string    theFilePath;

        /// <summary>
        /// 原始文件GMT时间
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME oldFileTime;

        /// <summary>
        /// 备份文件GMT时间
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME newFileTime;

        public long oldFileSize;

        public long newFileSize;

        /// <summary>
        /// The option for the conflicted file
        /// </summary>
        public HDDRestoreConflictUserOption userOption;
    }
}
