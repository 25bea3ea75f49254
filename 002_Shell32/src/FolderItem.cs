namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A file or folder in a shell folder, with the members ShellFolderItemClass implements; called
    /// through IDispatch by DispId.
    /// </summary>
    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
        [DispId(0x6002000f)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItemVerbs Verbs();
        [DispId(0x60020010)]
        void InvokeVerb([MarshalAs(UnmanagedType.Struct), In, Optional] object vVerb);
    }
}
