/*
 * Native-facing file record: the path is marshaled as a pointer to a UTF-16 string, with a 64-bit
 * size, an Int32 directory flag, and creation and modification FILETIMEs.
 */
using System;
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    public struct BackupFile
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public Int64 Size;
        public Int32 IsDirectory;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ModificationTime;
    }
}
