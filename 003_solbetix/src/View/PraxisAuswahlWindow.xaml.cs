/*
 * Selection window where a left double-click on the list runs the OK button's command. This
 * happens only when an item is selected and the click did not land on a RepeatButton.
 */
using VELMEDOR.Core.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using solbetix.ViewModel;

namespace solbetix.View
{
  public partial class PraxisAuswahlWindow : IViewBase, IDisposable
    {

    public PraxisAuswahlWindow()
      {
      InitializeComponent();
      }

    public void Dispose()
      {
      }

    private void SelListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
      if (e.ChangedButton != MouseButton.Left)
        return;

      // Climbs the visual tree from the clicked element to the nearest Control, so clicks inside a
      // RepeatButton are recognised and do not confirm.
      var originalSource = (DependencyObject)e.OriginalSource;

      while (originalSource != null && !(originalSource is Control))
        {
        originalSource = VisualTreeHelper.GetParent(originalSource);
        }

      if (originalSource is RepeatButton)
        {
        return;
        }

      if (SelListBox.SelectedItem == null)
        return;

      OkButton.Command.Execute(null);
      }
    }
}
