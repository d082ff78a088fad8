namespace IWshRuntimeLibrary
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID and the DispIds must match the Windows Script Host shortcut interface, or the calls
    /// reach the wrong members.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x3eb)]
        string IconLocation { [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3eb)] set; [DispId(0x3eb)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x3ed)]
        string TargetPath { [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3ed)] set; [DispId(0x3ed)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x3ef)]
        string WorkingDirectory { [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3ef)] set; [DispId(0x3ef)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Save writes the .lnk file. Until it is called, the property values exist only in memory.
        /// </summary>
        [DispId(0x7d1)]
        void Save();
    }

    /// <summary>
    /// The Windows Script Host shell. "new WshShell()" creates the COM class WshShellClass through
    /// the CoClass attribute; its members are called by DispId.
    /// </summary>
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell : IWshShell3
    {
    }

    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    public interface IWshShell3
    {
        /// <summary>
        /// Returns the shortcut object for the path; nothing is written until its Save is called.
        /// </summary>
        [DispId(0x3ea)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        IWshShortcut CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }
}
