/*
 * Window whose code-behind only loads its XAML; Dispose releases nothing.
 */
using System;
using System.Windows;
using VELMEDOR;
using VELMEDOR.Core.View;

namespace solbetix.View
{
  public partial class PraxisBearbeitenWindow : IViewBase, IDisposable
    {
    public PraxisBearbeitenWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }
    }
}
