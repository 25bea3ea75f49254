namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The folder view control under its default interface IFolderViewOC; "new ShellFolderViewOC()" creates a ShellFolderViewOCClass.
    /// </summary>
    [ComImport, Guid("9BA05970-F6A8-11CF-A442-00A0C90A8F39"), CoClass(typeof(ShellFolderViewOCClass))]
    public interface ShellFolderViewOC : IFolderViewOC
    {
    }
}
