/*
 * StdCall restore callback that takes user data, an event, a raw pointer and
 * HDDRestoreCallbackParam by ref, and returns an int.
 */
using System;
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int HDDRESTORECALLBACKFUNC(IntPtr pUserData, HDDRestoreCallbackEvent eEvent, IntPtr lpParam1, ref HDDRestoreCallbackParam lpParam2);
}
