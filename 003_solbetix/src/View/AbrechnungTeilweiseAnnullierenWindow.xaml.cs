/*
 * Window code-behind that only builds its XAML-defined content and satisfies IViewBase with a
 * no-op Dispose.
 */
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AbrechnungTeilweiseAnnullierenWindow.xaml
/// </summary>
public partial class AbrechnungTeilweiseAnnullierenWindow : IViewBase
{
    public AbrechnungTeilweiseAnnullierenWindow()
    {
        InitializeComponent();            
    }      

    public void Dispose()
    {

    }
}
