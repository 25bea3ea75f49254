/*
 * Code-behind for a patient tab. Keyboard focus on a list item selects that item. Ctrl+F4 runs the
 * view model's close command, and every other key release goes to the view model, whose answer
 * decides whether the event counts as handled. On load, MainListBox takes focus if the view model
 * asks for it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbetix.ViewModel;
using VELMEDOR;

namespace solbetix.View
{
  public partial class PatientTabView
    {

    public PatientTabView()
      {
      InitializeComponent();
      }

    /// <summary>
    /// Only a ListBoxItem sender is affected, so selection follows keyboard focus; any other sender
    /// is ignored.
    /// </summary>
    private void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
      {
      var item = sender as ListBoxItem;

      if (item != null)
        {
        item.IsSelected = true;
        }
      }

    void PatientTabView_OnPreviewKeyUp(object sender, KeyEventArgs e)
      {
      // Alt combinations arrive as Key.System with the real key in SystemKey; unwrapping it lets
      // the checks below see the actual key.
      var key = e.Key == Key.System ? e.SystemKey : e.Key;

      // User möchte Tab mit ctrl+F4 schließen
      if (key == Key.F4 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
        var tmpContext = DataContext as PatientTabViewModel;
           
        if (tmpContext != null)
          {
          tmpContext.CloseCommand.Execute(null);
          }

        // Marked handled even when no view model is present, so the shortcut goes no further.
        e.Handled = true;
        return;
        }

      var dataContext = DataContext as PatientTabViewModel;


      if (dataContext != null)
        {
        // The key counts as handled only if HandleKeyPress reports it did something with it.
        e.Handled = dataContext.HandleKeyPress(key, Keyboard.Modifiers);
        }
      }



    void PatientTabView_OnLoaded(object sender, RoutedEventArgs e)
      {
      if (DataContext is PatientTabViewModel viewModel 
      && viewModel.SetFocusOnLoad
      && MainListBox.Focusable)
        {
        MainListBox.Focus();
        }
      }
    }
}
