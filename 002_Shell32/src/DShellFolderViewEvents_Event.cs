namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// .NET side of the folder views' event source DShellFolderViewEvents. ShellFolderViewClass and
    /// ShellFolderViewOCClass declare none of its events, so it holds none.
    /// </summary>
    [ComVisible(false)]
    public interface DShellFolderViewEvents_Event
    {
    }
}
