/*
 * StdCall callback that receives a source type, a source name and a drive as UTF-16 strings, and
 * returns a raw IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, [MarshalAs(UnmanagedType.LPWStr), In]string sourceName,
        [MarshalAs(UnmanagedType.LPWStr), In]string drive);
}
