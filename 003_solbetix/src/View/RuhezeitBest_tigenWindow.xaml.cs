/*
 * Window whose code-behind only loads its XAML; Dispose releases nothing.
 */
using solbetix.ViewModel;
using VELMEDOR.Core.View;
using System;
using System.Windows;

namespace solbetix.View
{
  public partial class RuhezeitBestätigenWindow : IViewBase, IDisposable
  {
    public RuhezeitBestätigenWindow()
    {
      InitializeComponent();
    }

    public void Dispose()
    {
    }
  }
}
