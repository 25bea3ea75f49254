using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class BenutzerBearbeitenWindow : Window, IViewBase
{
    public BenutzerBearbeitenWindow()
    {
        InitializeComponent();
    }

    #region IDisposable

    /// <summary>
    /// Nothing to release; this exists only for IViewBase.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion
}
