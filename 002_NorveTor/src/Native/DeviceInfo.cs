/*
 * Sequential Unicode device record: a numeric id, a drive letter and a name held inline in a fixed
 * 256-character buffer, so at most 255 characters fit.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DeviceInfo
    {
        public uint Id;
        public char Drive;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Name;
    }
}
