namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A shell item under its default interface FolderItem2; "new ShellFolderItem()" creates a ShellFolderItemClass.
    /// </summary>
    [ComImport, Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5"), CoClass(typeof(ShellFolderItemClass))]
    public interface ShellFolderItem : FolderItem2
    {
    }
}
