/*
 * StdCall callback that reports the current ODDBackupStep.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void BackupStep(ODDBackupStep step);
}
