/*
 * Declares the late-bound COM interfaces of the Windows Update Agent used to open an update
 * session, search for updates and read update history. Every interface is IDispatch-based, so each
 * member call goes through IDispatch::Invoke with the DispId on it. The order of members does not
 * matter, but each DispId must match the COM type. Creating UpdateSession goes through its CoClass
 * to the UpdateSessionClass COM object, and CreateUpdateSearcher leads on to search results. Those
 * results hold an UpdateCollection of IUpdate objects with identities, KB article IDs and info
 * links. Each collection is indexed through DispId 0 and enumerated through DispId -4.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable

namespace WUApiLib
{
    /// <summary>
    /// Only the Updates property of a search result is declared. It returns the found updates as an
    /// UpdateCollection.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C"), TypeLibType(4160)]
    public interface ISearchResult
    {
        [DispId(0x60020003)]
        UpdateCollection Updates
        {
            [DispId(0x60020003)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// One entry of the update history: what was done (Operation), how it ended (ResultCode), when
    /// it happened (Date), and which update it concerned, through UpdateIdentity, Title and
    /// Description.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("BE56A644-AF0E-4E0E-A311-C1D8E695CBFF"), TypeLibType(4160)]
    public interface IUpdateHistoryEntry
    {
        [DispId(0x60020001)]
        UpdateOperation Operation
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020001)]
            get;
        }

        [DispId(0x60020002)]
        OperationResultCode ResultCode
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020002)]
            get;
        }

        [DispId(0x60020004)]
        DateTime Date
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020004)]
            get;
        }

        /// <summary>
        /// This returns the same IUpdateIdentity type as IUpdate.Identity, so UpdateID can relate a
        /// history entry to an update from a search.
        /// </summary>
        [DispId(0x60020005)]
        IUpdateIdentity UpdateIdentity
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020005)]
            get;
        }

        [DispId(0x60020006)]
        string Title
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020006)]
            get;
        }

        [DispId(0x60020007)]
        string Description
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(0x60020007)]
            get;
        }
    }

    /// <summary>
    /// DispId 0 is the COM default member, and DefaultMember("Title") marks the same property as
    /// default for .NET reflection.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("6A92B07A-D821-4682-B423-5C805022CC4D"), DefaultMember("Title"), TypeLibType(4160)]
    public interface IUpdate
    {
        [DispId(0)]
        string Title
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(0x60020008)]
        string Description
        {
            [DispId(0x60020008)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Identity carries the UpdateID string that identifies the update independently of its
        /// localized title.
        /// </summary>
        [DispId(0x6002000C)]
        IUpdateIdentity Identity
        {
            [DispId(0x6002000C)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(0x60020016)]
        DateTime LastDeploymentChangeTime
        {
            [DispId(0x60020016)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(0x60020019)]
        StringCollection MoreInfoUrls
        {
            [DispId(0x60020019)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(0x6002001A)]
        string MsrcSeverity
        {
            [DispId(0x6002001A)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// KBArticleIDs returns the article numbers as a StringCollection. An update can list
        /// several or none, so Count should be checked before reading item 0.
        /// </summary>
        [DispId(0x60020028)]
        StringCollection KBArticleIDs
        {
            [DispId(0x60020028)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Only UpdateID is declared, because the shown callers' types need nothing else from an
    /// identity.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("46297823-9940-4C09-AED9-CD3EA6D05968"), TypeLibType(4160)]
    public interface IUpdateIdentity
    {
        [DispId(0x60020003)]
        string UpdateID
        {
            [DispId(0x60020003)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Entries are read by position below Count through the DispId 0 indexer, or walked with
    /// foreach through GetEnumerator.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(4160), Guid("A7F04F3C-A290-435B-AADF-A116C3357A5C")]
    public interface IUpdateHistoryEntryCollection : System.Collections.IEnumerable
    {
        [DispId(0)]
        IUpdateHistoryEntry this[[In] int index]
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// DispId -4 is the standard COM enumerator member. EnumeratorToEnumVariantMarshaler wraps
        /// the returned IEnumVARIANT as a .NET IEnumerator, which is what lets foreach walk the
        /// collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();

        [DispId(0x60020001)]
        int Count
        {
            [DispId(0x60020001)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Windows Update Agent session. "new UpdateSession()" creates the COM class UpdateSessionClass
    /// through the CoClass attribute.
    /// </summary>
    [ComImport, Guid("816858A4-260D-4260-933A-2585F1ABC76B"), CoClass(typeof(UpdateSessionClass))]
    public interface UpdateSession : IUpdateSession
    {
    }

    /// <summary>
    /// The class has no members of its own. The runtime creates the COM object registered under
    /// this class Guid, and all calls then go through the IUpdateSession interface.
    /// </summary>
    [ComImport, Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"), ClassInterface(ClassInterfaceType.None), TypeLibType(2)]
    public class UpdateSessionClass
    {
    }

    /// <summary>
    /// This interface has the same Guid as UpdateSession, so the object created through that
    /// interface answers to this one. Each CreateUpdateSearcher call returns a searcher for this
    /// session.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("816858A4-260D-4260-933A-2585F1ABC76B"), TypeLibType(4304)]
    public interface IUpdateSession
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateSearcher CreateUpdateSearcher();
    }

    /// <summary>
    /// The list of updates returned by a search. It uses the same index, Count and enumerator
    /// pattern as the history collection.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("07F7438C-7709-4CA5-B518-91279288134E"), TypeLibType(4160)]
    public interface UpdateCollection : System.Collections.IEnumerable
    {
        [DispId(0)]
        IUpdate this[[In] int index]
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// The same custom marshaler as on the history collection turns the COM enumerator into an
        /// IEnumerator for foreach.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();

        [DispId(0x60020001)]
        int Count
        {
            [DispId(0x60020001)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Holds BSTR strings such as KB article numbers or info links, and each item is marshalled
    /// into a .NET string when read.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3"), TypeLibType(4160)]
    public interface StringCollection : System.Collections.IEnumerable
    {
        [DispId(0)]
        string this[[In] int index]
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// Count is read through IDispatch on each access, so a loop should read it once before
        /// indexing.
        /// </summary>
        [DispId(0x60020001)]
        int Count
        {
            [DispId(0x60020001)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

}

#pragma warning restore
