/*
 * Declares a dual COM interface for a path item whose properties are read and written by the same
 * NB_PATH_ITEM_PROPERTY key.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    [Guid("A18D5C87-AC24-42F9-958A-223E2ADC3FE6")]
    public interface IPathItem
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        object GetProperty([In] NB_PATH_ITEM_PROPERTY eType);

        /// <summary>
        /// vValue is marshalled as a VARIANT, so the compiler does not check its type against
        /// eType.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        void SetProperty([In] NB_PATH_ITEM_PROPERTY eType, [In][MarshalAs(UnmanagedType.Struct)] object vValue);
    }
}
