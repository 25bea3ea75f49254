using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class ToDoListeWindow : Window, IViewBase
{
    private GridViewColumnHeader lastHeaderClicked;
    private System.ComponentModel.ListSortDirection lastDirection;

    public ToDoListeWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }

    private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
    {
        // Only clicks that come from a column header sort the list.
        GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

        if (headerClicked == null)
        {
            return;
        }

        System.ComponentModel.ListSortDirection direction = System.ComponentModel.ListSortDirection.Ascending;

        // Clicking the same header again after an ascending sort switches to descending. Any other
        // click sorts ascending.
        if (headerClicked == lastHeaderClicked && lastDirection == System.ComponentModel.ListSortDirection.Ascending)
        {
            direction = System.ComponentModel.ListSortDirection.Descending;
        }

        // The view model sorts by column position, so the index follows the GridView's current
        // column order.
        int columnIndex = ((GridView)TodoListView.View).Columns.IndexOf(headerClicked.Column);

        SortColumn(columnIndex, direction);

        lastHeaderClicked = headerClicked;
        lastDirection = direction;
    }

    private void SortColumn(int idx, System.ComponentModel.ListSortDirection dir)
    {
        (this.DataContext as ToDoListeViewModel)?.Sortiere(idx, dir);
    }

    private void ToDoListeWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so unsubscribing keeps the list from loading twice.
        this.Loaded -= ToDoListeWindow_OnLoaded;
        (this.DataContext as ToDoListeViewModel)?.Load();
    }
}
