/*
 * Patient selection window for merging. A double-click on the search list confirms through the
 * view model's OkCommand, but only when an item is selected and the data context is the expected
 * view model.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View
{
  public partial class PatientZusammenführenPatAuswahlWindow : IViewBase, IDisposable
    {

    public PatientZusammenführenPatAuswahlWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }

    void SuchListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
      if (SuchListBox.SelectedItem == null)
        return;

      if (!(DataContext is PatientZusammenführenPatAuswahlViewModel viewModel))
        return;

      viewModel.OkCommand.Execute(null);
      }
    }
}
