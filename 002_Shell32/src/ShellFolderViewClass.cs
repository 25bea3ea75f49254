/*
 * Wraps a native folder view object for selection, filtering and item menus, and lets managed code
 * subscribe to its events. ComSourceInterfaces names DShellFolderViewEvents as the source. The
 * DShellFolderViewEvents_Event interface exposes those dispatch events as .NET events hooked
 * through COM connection points.
 */
namespace Shell32
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The ComSourceInterfaces string is a null-separated list of interface names ending in a
    /// double null; here it holds one name.
    /// </summary>
    [TypeLibType((short) 2), Guid("62112AA1-EBE4-11CF-A5FB-0020AFE7292D"), ComImport, ComSourceInterfaces("Shell32.DShellFolderViewEvents\0\0"), ClassInterface((short) 0)]
    public class ShellFolderViewClass : IShellFolderViewDual3, ShellFolderView, DShellFolderViewEvents_Event
    {
        [DispId(0x60030002), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SelectItemRelative([In] int iRelative);
        [DispId(0x60040008), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FilterView([MarshalAs(UnmanagedType.BStr), In] string bstrFilterText);
        [DispId(0x60020003), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern FolderItems SelectedItems();
        /// <summary>
        /// pvfi is passed by reference as a VARIANT, so the caller must supply a variable; dwFlags
        /// is a plain int.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
        public virtual extern void SelectItem([MarshalAs(UnmanagedType.Struct), In] ref object pvfi, [In] int dwFlags);
        [DispId(0x60020006), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string PopupItemMenu([MarshalAs(UnmanagedType.Interface), In] FolderItem pfi, [Optional, MarshalAs(UnmanagedType.Struct), In] object vx, [Optional, MarshalAs(UnmanagedType.Struct), In] object vy);
    }
}
