/*
 * Window code-behind that enlarges itself on wide screens and turns ScheineListView header clicks
 * into SortiereScheine calls on the view model, passing a column index and a direction. Two fields
 * remember the last click, so clicking the same header again flips the direction.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;
using solbetix.ViewModel;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AbrechnungVorbereitenWindow.xaml
/// </summary>
public partial class AbrechnungVorbereitenWindow : IViewBase
{   
    /// <summary>
    /// Starts with no header, so the first click always sorts ascending.
    /// </summary>
    private GridViewColumnHeader lastHeaderClicked = null;
    private ListSortDirection lastDirection = ListSortDirection.Ascending;

    public AbrechnungVorbereitenWindow()
    {
        InitializeComponent();

        // set window size according to screen size
        if (SystemParameters.WorkArea.Width > 1200)
        {
            GridView gridView = ScheineListView.View as GridView;
            Width = 1200;
            // On a work area wider than 1200, the width becomes 1200 and columns 1–3 each gain 10;
            // the height becomes 900 only if the work area is also taller than 1000.
            gridView.Columns[1].Width = gridView.Columns[1].Width + 10;
            gridView.Columns[2].Width = gridView.Columns[2].Width + 10;
            gridView.Columns[3].Width = gridView.Columns[3].Width + 10;
            if (SystemParameters.WorkArea.Height > 1000) Height = 900;
        }
    }
        
    public void Dispose()
    {

    }
                
    private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
    {
        var headerClicked = e.OriginalSource as GridViewColumnHeader;
        if (headerClicked == null) return;
        ListSortDirection direction = ListSortDirection.Ascending;
        // Clicking header A three times sorts ascending, descending, ascending; clicking a
        // different header starts again at ascending.
        if (headerClicked == lastHeaderClicked && lastDirection == ListSortDirection.Ascending)
        {
            direction = ListSortDirection.Descending;
        }
        var columnIndex = ((GridView)ScheineListView.View).Columns.IndexOf(headerClicked.Column);
        SortColumn(columnIndex, direction);
        lastHeaderClicked = headerClicked;
        lastDirection = direction;
    }

    void SortColumn(int idx, ListSortDirection dir)
    {
        if (DataContext is AbrechnungVorbereitenViewModel viewModel) viewModel.SortiereScheine(idx, dir);
    }
}
