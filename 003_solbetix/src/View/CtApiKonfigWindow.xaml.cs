/*
 * Window that only loads its XAML and has an empty Dispose for IViewBase.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class CtApiKonfigWindow : Window, IViewBase
{
    public CtApiKonfigWindow()
    {
        InitializeComponent();
    }

    #region IDisposable

    public void Dispose()
    {
    }

    #endregion
}
