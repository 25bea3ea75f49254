namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A shell link under its default interface IShellLinkDual2; "new ShellLinkObject()" creates a ShellLinkObjectClass.
    /// </summary>
    [ComImport, Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E"), CoClass(typeof(ShellLinkObjectClass))]
    public interface ShellLinkObject : IShellLinkDual2
    {
    }
}
