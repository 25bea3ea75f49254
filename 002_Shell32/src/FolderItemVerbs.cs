namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The verbs of a shell item, as Verbs returns them. None of their members is used here.
    /// </summary>
    [ComImport, Guid("1F8352C0-50B0-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItemVerbs
    {
    }
}
