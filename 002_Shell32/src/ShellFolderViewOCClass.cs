/*
 * Wraps a folder view control whose TypeLibType 0x12 is FCanCreate plus FHidden. SetFolderView
 * hands it an IDispatch object, and its events are exposed like the folder view's.
 */
namespace Shell32
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, ClassInterface((short) 0), ComSourceInterfaces("Shell32.DShellFolderViewEvents\0\0"), Guid("9BA05971-F6A8-11CF-A442-00A0C90A8F39"), TypeLibType((short) 0x12)]
    public class ShellFolderViewOCClass : IFolderViewOC, ShellFolderViewOC, DShellFolderViewEvents_Event
    {
        [DispId(0x60020000), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetFolderView([In, MarshalAs(UnmanagedType.IDispatch)] object pdisp);
    }
}
