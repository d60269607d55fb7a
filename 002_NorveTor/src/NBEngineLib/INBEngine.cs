/*
 * Declares a dual COM interface to the engine, covering setup with language names, teardown, typed
 * queries and a read-only info property.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [Guid("1EF52FDB-1959-481A-A417-B238E49F332B")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComImport]
    public interface INBEngine
    {
        /// <summary>
        /// Both language names are passed as BSTRs, and success comes back as a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        bool InitInstance([In][MarshalAs(UnmanagedType.BStr)] string bstrLanguageName, [In][MarshalAs(UnmanagedType.BStr)] string bstrThreeLetterWindowsLanguageName);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        bool ExitInstance();

        /// <summary>
        /// The query kind is chosen by eType, and both vParam and the result travel as VARIANTs, so
        /// their shapes depend on the query.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ExecuteQuery([In] QUERY_TYPE eType, [In][MarshalAs(UnmanagedType.Struct)] object vParam);

        /// <summary>
        /// Read-only; the getter is dispatched with DispId 6.
        /// </summary>
        [DispId(6)]
        _InstalledBIUInfo InstalledBIUInfo { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(6)] get; }
    }
}
