/*
 * Declares a dual COM interface for job data, with keyed property and collection reads, a load
 * call and an extraction call, each dispatched by its DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [ComImport]
    [Guid("18F3A895-4CE4-4F67-977A-A9869B104484")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IJobData
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Struct)]
        dynamic GetProperty([In] NB_JOBDATA_PROPERTY_TYPE eType);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetCollection([In] NB_JOBDATA_COLLECTION_TYPE eType);

        /// <summary>
        /// Loads data of the kind chosen by eType. vValue, vCreateThread and vReadTree each travel
        /// as a VARIANT, so the compiler checks none of their types, and the outcome comes back as
        /// an NB_ERROR_CODE rather than an exception.
        /// </summary>
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        NB_ERROR_CODE Load([In] READ_DATA_TYPES eType, [In][MarshalAs(UnmanagedType.Struct)] object vValue, [In][MarshalAs(UnmanagedType.Struct)] object vCreateThread, [In][MarshalAs(UnmanagedType.Struct)] object vReadTree);

        /// <summary>
        /// Takes two paths as BSTRs and returns its result as a VARIANT.
        /// </summary>
        [DispId(13)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ExtactNbiFromNba([In][MarshalAs(UnmanagedType.BStr)] string bstrNbaFilePath, [In][MarshalAs(UnmanagedType.BStr)] string bstrExtratTo);
    }
}
