/*
 * Declares the folder view's selection-related members: SelectedItems returns a FolderItems
 * collection, and PopupItemMenu takes a FolderItem plus optional VARIANT coordinates.
 */
namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Folder view interface, with the members ShellFolderViewClass implements; called through IDispatch
    /// by DispId.
    /// </summary>
    [ComImport, Guid("29EC8E6C-46D3-411F-BAAA-611A6C9CAC66"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellFolderViewDual3
    {
        [DispId(0x60020003)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems SelectedItems();
        /// <summary>
        /// pvfi is passed by reference as a VARIANT, so the caller must hold the argument in an
        /// object variable; dwFlags is a plain 32-bit int.
        /// </summary>
        [DispId(0x60020005)]
        void SelectItem([MarshalAs(UnmanagedType.Struct), In] ref object pvfi, [In] int dwFlags);
        [DispId(0x60020006)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string PopupItemMenu([MarshalAs(UnmanagedType.Interface), In] FolderItem pfi, [Optional, MarshalAs(UnmanagedType.Struct), In] object vx, [Optional, MarshalAs(UnmanagedType.Struct), In] object vy);
        [DispId(0x60030002)]
        void SelectItemRelative([In] int iRelative);
        [DispId(0x60040008)]
        void FilterView([MarshalAs(UnmanagedType.BStr), In] string bstrFilterText);
    }
}
