/*
 * Declares an imported COM interface for one file backup item, whose properties and
 * sub-collections are each read by an enum key.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier]
    [Guid("8BA9D051-172D-42EF-9CD3-D77D921B5AF8")]
    [ComImport]
    public interface IFileBackupItem
    {
        /// <summary>
        /// The VARIANT result arrives as dynamic, so its runtime type depends on eType.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        dynamic GetProperty([In] NB_FILEBACKUPITEM_PROPERTY_TYPE eType);

        /// <summary>
        /// Returns the collection marshalled as a bare IUnknown, so the caller must cast it to a
        /// usable interface.
        /// </summary>
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        object GetCollection([In] NB_FILEBACKUPITEM_COLLECTION_TYPE eType);
    }
}
