/*
 * Declares a dual COM interface that reads one profile property per call, chosen by an
 * NB_PROFILE_PROPERTY_TYPE value and returned as a VARIANT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier]
    [Guid("53F80A05-0B2A-4633-A223-0F88D1C84193")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INBProfile
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        object GetProperty([In] NB_PROFILE_PROPERTY_TYPE eType);
    }
}
