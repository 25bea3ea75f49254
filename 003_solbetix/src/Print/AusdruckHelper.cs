using System.Diagnostics;
using System.IO;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;

namespace solbetix.Print;

/// <summary>
/// Printing of documents built in code.
/// </summary>
public static class AusdruckHelper
{
    public static void XpsPrintWithShellExecute(FlowDocument document)
    {
        XpsPrintWithShellExecute(((IDocumentPaginatorSource)document).DocumentPaginator);
    }

    /// <summary>
    /// The legacy way (LocalSettings.LegacyXpsPrinting): the pages are written to an XPS file in the
    /// temp folder, which the shell's "print" verb sends to the default printer.
    /// </summary>
    public static void XpsPrintWithShellExecute(DocumentPaginator paginator)
    {
        string datei = Path.Combine(Path.GetTempPath(), $"ausdruck_{Guid.NewGuid():N}.xps");
        using (var xps = new XpsDocument(datei, FileAccess.Write))
        {
            XpsDocument.CreateXpsDocumentWriter(xps).Write(paginator);
        }
        Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true, Verb = "print" });
    }
}
