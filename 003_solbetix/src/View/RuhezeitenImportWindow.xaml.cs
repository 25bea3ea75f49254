/*
 * Lets the user pick a CSV file and hands its path to the view model's LiesCsvDatei. Cancelling
 * the dialog or lacking that view model changes nothing.
 */
using Microsoft.Win32;
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;
using System;

namespace solbetix.View
{
  public partial class RuhezeitenImportWindow : IViewBase, IDisposable
    {
    public RuhezeitenImportWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }

    private void RuhezeitDateiButton_OnClick(object sender, RoutedEventArgs e)
      {
      OpenFileDialog dlg = new OpenFileDialog();
      dlg.Filter = "CSV-Dateien|*.csv";

      // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
      // cancel.
      if (dlg.ShowDialog(this) != true)
        {
        return;
        }

      if (!(DataContext is RuhezeitenImportViewModel vm))
        {
        return;
        }

      vm.LiesCsvDatei(dlg.FileName);
      }
    }
}
