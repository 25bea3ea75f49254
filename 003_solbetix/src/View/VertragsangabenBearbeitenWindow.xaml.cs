/*
 * A contract-details edit window whose validation check fails when any of its five date text boxes
 * holds an invalid date.
 */
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class VertragsangabenBearbeitenWindow : Window, IViewBase, IViewValidation
{
    public VertragsangabenBearbeitenWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }

    public bool HasValidationErrors()
    {
        // The check stops at the first box that reports an invalid date.
        return TextBoxEa.HasInvalidDate() || TextBoxEaba.HasInvalidDate() || TextBoxLb.HasInvalidDate() ||
               TextBoxRz.HasInvalidDate() || TextBoxLe.HasInvalidDate();
    }
}
