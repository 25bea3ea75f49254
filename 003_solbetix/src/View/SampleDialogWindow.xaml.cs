/*
 * Window whose code-behind only loads its XAML; Dispose releases nothing.
 */
using System;
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View
{
  public partial class SampleDialogWindow : IViewBase, IDisposable
  {
    public SampleDialogWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }
    }
}
