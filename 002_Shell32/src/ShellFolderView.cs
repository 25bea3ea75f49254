namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The folder view under its default interface IShellFolderViewDual3; "new ShellFolderView()" creates a ShellFolderViewClass.
    /// </summary>
    [ComImport, Guid("29EC8E6C-46D3-411F-BAAA-611A6C9CAC66"), CoClass(typeof(ShellFolderViewClass))]
    public interface ShellFolderView : IShellFolderViewDual3
    {
    }
}
