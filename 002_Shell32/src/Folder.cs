namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A shell folder, as NameSpace and BrowseForFolder return it. None of its members is used here.
    /// </summary>
    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
    }
}
