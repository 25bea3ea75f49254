/*
 * Window code-behind that loads its XAML layout and refuses to close while the bound
 * AbrechnungErstellenViewModel reports IsBusy; Dispose does nothing.
 */
using System.ComponentModel;
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AbrechnungErstellenWindow.xaml
/// </summary>
public partial class AbrechnungErstellenWindow : IViewBase
{
    public AbrechnungErstellenWindow()
    {
        InitializeComponent();            
    }      

    public void Dispose()
    {

    }

    private void AbrechnungErstellenWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // With any other DataContext, e.Cancel stays untouched and the window closes.
        if (DataContext is AbrechnungErstellenViewModel viewModel) e.Cancel = viewModel.IsBusy;
    }
}
