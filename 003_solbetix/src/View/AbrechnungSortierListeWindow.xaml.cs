/*
 * Window code-behind that only loads its XAML layout and satisfies IViewBase with an empty
 * Dispose.
 */
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AbrechnungSortierListeWindow.xaml
/// </summary>
public partial class AbrechnungSortierListeWindow : IViewBase
{
    public AbrechnungSortierListeWindow()
    {
        InitializeComponent();            
    }      

    public void Dispose()
    {

    }
}
