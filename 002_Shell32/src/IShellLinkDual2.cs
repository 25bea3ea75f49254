namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Shell link (.lnk) interface, with the members ShellLinkObjectClass implements; called through
    /// IDispatch by DispId.
    /// </summary>
    [ComImport, Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellLinkDual2
    {
        [DispId(0x6002000c)]
        void Resolve([In] int fFlags);
        [DispId(0x6002000d)]
        int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string pbs);
        [DispId(0x6002000e)]
        void SetIconLocation([MarshalAs(UnmanagedType.BStr), In] string bs, [In] int iIcon);
        [DispId(0x6002000f)]
        void Save([MarshalAs(UnmanagedType.Struct), In, Optional] object vWhere);
    }
}
