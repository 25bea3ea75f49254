/*
 * Window code-behind that only loads its XAML and has nothing to dispose.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class EinstellungenWindow : Window, IViewBase
{
    public EinstellungenWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }
}
