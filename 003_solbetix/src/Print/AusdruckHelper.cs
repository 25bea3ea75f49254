using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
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

    /// <summary>
    /// Appends a table: one bold header row with the given titles and column widths (in cm), then
    /// one row per item, whose cell texts the selector gives by column index.
    /// </summary>
    public static void AddTableToFlowDocument<T>(FlowDocument document, int fontSize, IEnumerable<T> daten,
        List<Tuple<string, double>> spalten, Func<T, int, string> selector)
    {
        var table = new Table { CellSpacing = 0, FontSize = fontSize };
        foreach (var spalte in spalten)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(spalte.Item2 * 96 / 2.54) });
        }

        var gruppe = new TableRowGroup();
        var kopf = new TableRow { FontWeight = FontWeights.Bold };
        foreach (var spalte in spalten)
        {
            kopf.Cells.Add(new TableCell(new Paragraph(new Run(spalte.Item1))));
        }
        gruppe.Rows.Add(kopf);

        foreach (var item in daten)
        {
            var zeile = new TableRow();
            for (int i = 0; i < spalten.Count; i++)
            {
                zeile.Cells.Add(new TableCell(new Paragraph(new Run(selector(item, i)))));
            }
            gruppe.Rows.Add(zeile);
        }

        table.RowGroups.Add(gruppe);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Asks for the printer in the print dialog and prints the document on its printable area.
    /// </summary>
    public static void PrintFlowDocument(FlowDocument document)
    {
        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true) return;

        document.PageWidth = printDialog.PrintableAreaWidth;
        document.PageHeight = printDialog.PrintableAreaHeight;
        document.PagePadding = new Thickness(56.69291338582677);
        printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Ausdruck");
    }
}
