/*
 * BkProgressAvailableInfo says which of progress and file data a report fills. The StdCall
 * BackupProgress delegate carries that value with progress or state, remaining time or file size,
 * the current file and an error code.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    public enum BkProgressAvailableInfo
    {
        BkPAI_None = 0,
        BkPAI_Progress,
        BkPAI_File,
        BkPAI_Both
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void BackupProgress(BkProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize,
        [MarshalAs(UnmanagedType.LPWStr), In]string currentFile, int lNBErrorCode);
}
