namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The shell automation object under its default interface IShellDispatch6; "new Shell()" creates a ShellClass.
    /// </summary>
    [ComImport, Guid("286E6F1B-7113-4355-9562-96B7E9D64C54"), CoClass(typeof(ShellClass))]
    public interface Shell : IShellDispatch6
    {
    }
}
