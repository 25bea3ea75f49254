namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Folder view control: ties it to the folder view whose events it passes on.
    /// </summary>
    [ComImport, Guid("9BA05970-F6A8-11CF-A442-00A0C90A8F39"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFolderViewOC
    {
        [DispId(0x60020000)]
        void SetFolderView([In, MarshalAs(UnmanagedType.IDispatch)] object pdisp);
    }
}
