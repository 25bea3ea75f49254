/*
 * Dialog whose validation fails only on an invalid date in DatumTextBox. Picking a date in its
 * calendar closes the popup.
 */
using System.Windows;
using System.Windows.Controls;
using VELMEDOR;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class DauerdiagnosenÜbernehmenWindow : IViewBase, IViewValidation
{
    public DauerdiagnosenÜbernehmenWindow()
    {
        InitializeComponent();
    }

    #region IDisposable

    public void Dispose()
    {
    }

    #endregion

    public bool HasValidationErrors()
    {
        return DatumTextBox.HasInvalidDate();
    }

    private void Calendar_OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        // Focus returns to DatumTextBox only if the popup was open.
        if (CalendarPopup.IsOpen)
        {
            DatumTextBox.Focus();
        }

        CalendarPopup.IsOpen = false;
    }
}
