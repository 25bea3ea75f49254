namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Later version of FolderItem with the members ShellFolderItemClass adds; called through IDispatch by
    /// DispId.
    /// </summary>
    [ComImport, Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem2 : FolderItem
    {
        [DispId(0x60030000)]
        void InvokeVerbEx([MarshalAs(UnmanagedType.Struct), In, Optional] object vVerb, [In, MarshalAs(UnmanagedType.Struct), Optional] object vArgs);
        [DispId(0x60030001)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ExtendedProperty([MarshalAs(UnmanagedType.BStr), In] string bstrPropName);
    }
}
