namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The items of a shell folder, as SelectedItems returns them. None of their members is used here.
    /// </summary>
    [ComImport, Guid("744129E0-CBE5-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItems
    {
    }
}
