namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base of IWebWizardHost2, which declares again every member it uses, so none is declared here.
    /// </summary>
    [ComImport, Guid("18BCC359-4990-4BFB-B951-3C83702BE5F9"), TypeLibType((short) 0x1040)]
    public interface IWebWizardHost
    {
    }
}
