/*
 * A window that only loads its XAML and has an empty Dispose.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class VertragstypAuswählenWindow : Window, IViewBase
{
    public VertragstypAuswählenWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }
}
