using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AlteAbrechnungenWindow.xaml
/// </summary>
public partial class AlteAbrechnungenWindow : IViewBase
{
    public AlteAbrechnungenWindow()
    {
        InitializeComponent();            
    }      

    /// <summary>
    /// Required by IViewBase; this window has nothing of its own to release.
    /// </summary>
    public void Dispose()
    {

    }
}
