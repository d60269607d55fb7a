/*
 * Details of one conflict passed to FileConflictCallback: the name and folder as UTF-16 pointers,
 * plus the size and modification FILETIME of both the new and the old file.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    public struct FileConflict
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Folder;

        public long NewFileSize;
        public System.Runtime.InteropServices.ComTypes.FILETIME NewFileModificationTime;

        public long OldFileSize;
        public System.Runtime.InteropServices.ComTypes.FILETIME OldFileModificationTime;
    }
}
