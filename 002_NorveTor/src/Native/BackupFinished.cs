/*
 * StdCall function-pointer delegate that receives the final error code and a burn result.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void BackupFinished(int lNBErrorCode, EllemexBurnResult ellemexBurnResult);
}
