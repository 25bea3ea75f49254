/*
 * Wraps the paginator of a FlowDocument and lays a centred page counter over each page it returns.
 * Size, count and source come straight from the wrapped paginator.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace solbetix.Print;

/// <summary>
/// Pages a FlowDocument and writes "Seite n von m" at the bottom of each page.
/// </summary>
public class FooterPaginator : DocumentPaginator
{
    private readonly DocumentPaginator paginator;
    private readonly Typeface typeface;
    private readonly int fontSize;

    public FooterPaginator(FlowDocument document, string font, int size)
    {
        paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        typeface = new Typeface(font);
        fontSize = size;
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        // The footer needs the total count, so all pages are laid out first if the count is not
        // yet known.
        if (!paginator.IsPageCountValid) paginator.ComputePageCount();

        var page = paginator.GetPage(pageNumber);
        var text = new FormattedText($"Seite {pageNumber + 1} von {paginator.PageCount}", CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1.0);
        var footer = new DrawingVisual();
        using (var dc = footer.RenderOpen())
        {
            // Centred across the page, with its bottom 30 units above the page's lower edge. For
            // example, a page width of 800 and a text width of 100 put it at x 350.
            dc.DrawText(text, new Point((PageSize.Width - text.Width) / 2, PageSize.Height - 30 - text.Height));
        }

        var visual = new ContainerVisual();
        // The page is added first, so the footer is drawn over it.
        visual.Children.Add(page.Visual);
        visual.Children.Add(footer);
        return new DocumentPage(visual, PageSize, page.BleedBox, page.ContentBox);
    }

    public override bool IsPageCountValid => paginator.IsPageCountValid;

    public override int PageCount => paginator.PageCount;

    public override Size PageSize
    {
        get => paginator.PageSize;
        set => paginator.PageSize = value;
    }

    public override IDocumentPaginatorSource Source => paginator.Source;
}
