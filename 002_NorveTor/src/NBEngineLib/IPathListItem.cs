/*
 * Declares a dual COM interface for a path-list item, with keyed get and set for both scalar
 * properties and collections.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [ComImport]
    [Guid("E4EF3EF0-D008-4617-910F-A3053FAB0104")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IPathListItem
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetProperty([In] NB_PATHLIST_ITEM_PROPERTY eType);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetProperty([In] NB_PATHLIST_ITEM_PROPERTY eType, [In][MarshalAs(UnmanagedType.Struct)] object vValue);

        /// <summary>
        /// Returns the collection as a bare IUnknown, which the caller must cast to the interface
        /// it needs.
        /// </summary>
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetCollection([In] NB_PATHLIST_ITEM_COLLECTION eType);

        /// <summary>
        /// Passes pCollection as an IUnknown for the collection named by eType.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(4)]
        void SetCollection([In] NB_PATHLIST_ITEM_COLLECTION eType, [In][MarshalAs(UnmanagedType.IUnknown)] object pCollection);
    }
}
