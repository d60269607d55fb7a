/*
 * StdCall callback with a Unicode phase name and a phase number.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate void BurningProgress(string burningPhaseName, int nPhase);
}
