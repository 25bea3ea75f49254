/*
 * Merge window whose code-behind only loads its XAML; Dispose releases nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View
{
  public partial class PatientZusammenführenWindow : IViewBase, IDisposable
    {
    public PatientZusammenführenWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }
    }
}
