/*
 * Code-behind for the dialog bound to DauerdiagnoseBearbeitenViewModel. On its first load it
 * focuses the search box when no code is shown and shows the record's date in the calendar. Down
 * in the search box moves into the result list. Other key presses go to the view model. Picking a
 * calendar date closes the popup. Validation fails only on an invalid date in TextBoxDatum.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbetix.ViewModel;
using VELMEDOR;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class DauerdiagnoseBearbeitenWindow : IViewBase, IViewValidation
{
    public DauerdiagnoseBearbeitenWindow()
    {
        InitializeComponent();
    }

    private void DauerdiagnoseBearbeitenWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= DauerdiagnoseBearbeitenWindow_OnLoaded;

        if (string.IsNullOrEmpty(CodeTextBlock.Text))
        {
            // An empty code text means the user starts by searching.
            SuchTextBox.Focus();
        }

        if (DataContext is DauerdiagnoseBearbeitenViewModel vm)
        {
            DatumKalender.DisplayDate = vm.Dauerdiagnose.Datum.AsDate;
            DatumKalender.SelectedDate = DatumKalender.DisplayDate;
        }
    }

    private void SuchTextBox_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Only Down with at least one result moves focus. Other keys stay with the search box.
        if (e.Key == Key.Down && SuchergebnisListeBox.HasItems)
        {
            e.Handled = true;
            SuchergebnisListeBox.Focus();
            // The first item is selected only when nothing is selected yet. ContainerFromItem can
            // return null when no container exists, hence the null check.
            if (SuchergebnisListeBox.SelectedItem == null)
            {
                SuchergebnisListeBox.SelectedItem = SuchergebnisListeBox.Items[0];
                var item = SuchergebnisListeBox.ItemContainerGenerator.ContainerFromItem(SuchergebnisListeBox.Items[0]) as ListBoxItem;
                item?.Focus();
            }
        }
    }

    private void DauerdiagnoseBearbeitenWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var pressed = e.Key == Key.System ? e.SystemKey : e.Key;

        if (DataContext is DauerdiagnoseBearbeitenViewModel vm)
            e.Handled = vm.HandleKeyPress(pressed, e.KeyboardDevice.Modifiers);
    }

    public bool HasValidationErrors()
    {
        return TextBoxDatum.HasInvalidDate();
    }

    private void Calendar_OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        // Focus returns to the search box only when the date came from the open popup. A change
        // made while the popup is closed leaves focus where it is.
        if (CalendarPopup.IsOpen)
        {
            SuchTextBox.Focus();
        }

        CalendarPopup.IsOpen = false;
    }

    #region IDisposable

    public void Dispose()
    {
    }

    #endregion
}
