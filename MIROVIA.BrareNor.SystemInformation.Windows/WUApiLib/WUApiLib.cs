/*
 * Declares a subset of the Windows Update Agent COM types so the program can search for updates
 * and read update history. TypeIdentifier links each declaration to the type library's identity,
 * so the runtime treats it as the same type wherever else it is declared. Callers set properties
 * on a searcher obtained through COM, then call Search or QueryHistory, using GetTotalHistoryCount
 * to bound QueryHistory paging.
 */
namespace WUApiLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.ServerSelection")]
    public enum ServerSelection
    {
        ssDefault,
        ssManagedServer,   
        ssWindowsUpdate,
        ssOthers,   
    }

    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.UpdateOperation")]
    public enum UpdateOperation
    {
        /// <summary>
        /// Numbering starts at 1, so uoUninstallation is 2. These values cross COM as integers and
        /// must keep this numbering.
        /// </summary>
        uoInstallation = 1,
        uoUninstallation,
    }

    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.OperationResultCode")]
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted,
    }

    /// <summary>
    /// Calls dispatch through IDispatch by DispId, so every DispId must match the type library.
    /// </summary>
    [Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA"), TypeIdentifier]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateSearcher
    {
        [DispId(0x60020004)]
        bool IncludePotentiallySupersededUpdates { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60020004)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(0x60020004)] set; }
        [DispId(0x60020007)]
        ServerSelection ServerSelection { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60020007)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(0x60020007)] set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000b)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateHistoryEntryCollection QueryHistory([In] int startIndex, [In] int Count);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000c)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchResult Search([In, MarshalAs(UnmanagedType.BStr)] string criteria);
        [DispId(0x6002000d)]
        bool Online { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000d)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000d)] [param: In] set; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000e)]
        int GetTotalHistoryCount();
    }
}
