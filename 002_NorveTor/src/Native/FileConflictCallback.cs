/*
 * StdCall callback that receives a FileConflict and returns a FileConflictAction.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate FileConflictAction FileConflictCallback(FileConflict fileConflict);
}
