/*
 * Declares a dual COM interface for a generic collection, with count, indexed read, append and
 * clear.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    [Guid("A39D03B7-92A0-470F-A050-532D736C46DD")]
    public interface INBCollection
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        ulong GetCount();

        /// <summary>
        /// The index is an unsigned 64-bit value like GetCount's result, and the element comes back
        /// as a VARIANT seen as dynamic.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Struct)]
        dynamic At([In] ulong uIndex);

        /// <summary>
        /// Accepts any value that marshals as a VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(3)]
        void Add([In][MarshalAs(UnmanagedType.Struct)] object vValue);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(5)]
        void Clear();
    }
}
