/*
 * Links the window's keyboard input to the KeyBindingManager from the ServiceLocator and to a
 * PatientNeuManuellViewModel held in DataContext, besides forwarding IViewBase and IViewValidation
 * members. On load it shows the key bound to the "auswahldialog" action as the tooltip of
 * KassenNummerTextBox's button and subscribes to the view model's NachKasseGesucht event, which
 * moves focus to VersNrTextBox; on close it unsubscribes again. Key-downs are offered to the view
 * model in the preview phase first, and a key-up matching "auswahldialog" runs the text box's
 * button command.
 */
using System;
using System.Linq;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using System.Windows;
using System.Windows.Input;
using solbetix.KeyBindings;
using solbetix.ViewModel;

namespace solbetix.View
{
  public partial class PatientNeuManuellWindow: IViewBase, System.IDisposable, IViewValidation
  {
    public PatientNeuManuellWindow()
    {
      InitializeComponent();
    }

    #region IDisposable 

    public void Dispose()
    {

    }

    #endregion IDisposable 

    private void UIElement_OnKeyUp(object sender, KeyEventArgs e)
    {
      // With Alt held WPF reports Key.System and puts the real key in SystemKey, so it is read
      // from there; otherwise Alt bindings would never match.
      var key = e.Key == Key.System? e.SystemKey : e.Key; 
      var mgr = ServiceLocator.Get<KeyBindingManager>();
      // Only bindings in the common action group are checked, and any matched action other than
      // "auswahldialog" is ignored here.
      if (mgr.IsKeyBoundToAction(AppAction.GroupCommon, key, e.KeyboardDevice.Modifiers, out var action))
      {
        if (action.Id == "auswahldialog")
        {
          // The null-conditional call means nothing happens when the text box has no button
          // command.
          KassenNummerTextBox.ButtonCommand?.Execute(null);
        }
      }
    }

    private void PatientNeuManuellWindow_OnLoaded(
      object sender,
      RoutedEventArgs e)
    {
      // Unsubscribing first makes the setup run once, so the event is never subscribed twice while
      // the close handler removes only one subscription.
      this.Loaded -= PatientNeuManuellWindow_OnLoaded; 
      var mgr = ServiceLocator.Get<KeyBindingManager>();
      var key = mgr.KeyBindings.FirstOrDefault(k => k.ActionId == "auswahldialog");
      // With no binding, or one whose key is None, the tooltip is left unchanged.
      if (key != null && key.Key != Key.None)
      {
        var s = KeyBindingManager.GetKeyName(key.Key, key.ModifierKeys);
        KassenNummerTextBox.ButtonToolTip = $"Taste {s} für Auswahl drücken"; 
      }
      // Without the expected view model the event is never subscribed, and the close handler then
      // finds nothing to remove either.
      if (!(this.DataContext is PatientNeuManuellViewModel vm))
        return; 

      vm.NachKasseGesucht += VmOnNachKasseGesucht;

    }

    private void VmOnNachKasseGesucht(
      object sender,
      EventArgs e)
    {

      this.VersNrTextBox.Focus(); 

    }

    private void PatientNeuManuellWindow_OnPreviewKeyDown(
      object sender,
      KeyEventArgs e)
    {
      var key = e.Key == Key.System ? e.SystemKey : e.Key;
     
      if (this.DataContext is PatientNeuManuellViewModel vm)
      {
        // Handled takes the view model's answer, so keys it consumes never reach the focused
        // control, while keys it declines keep routing as usual.
        e.Handled = vm.HandleKeyPress(key, e.KeyboardDevice.Modifiers); 
      }
    }

    #region IViewValidation

    public bool HasValidationErrors()
    {
      return  TextBoxGebDat.HasInvalidDate(); 
    }

    #endregion IViewValidation

    void IViewBase.Show()
    {
      Show();
    }

    void IViewBase.Hide()
    {
      Hide();
    }

    void IViewBase.Close()
    {
      Close(); 
    }

    bool? IViewBase.ShowDialog()
    {
      return ShowDialog();
    }

    bool? IViewBase.DialogResult
    {
      get { return DialogResult; }
      set { DialogResult = value; }
    }

    object IViewBase.DataContext
    {
      get { return DataContext; }
      set { DataContext = value; }
    }

    string IViewBase.Title
    {
      get { return Title; }
      set { Title = value; }
    }

    double IViewBase.Left
    {
      get
      {
        return Left;
      }
      set
      {
        Left = value;
      }
    }

    double IViewBase.Top
    {
      get
      {
        return Top;
      }
      set
      {
      Top = value;
      }
    }

    double IViewBase.Width
    {
      get
      {
        return Width;
      }
      set
      {
        Width = value;
      }
    }

    double IViewBase.Height
    {
      get
      {
        return Height;
      }
      set
      {
        Height = value;
      }
    }

    /// <summary>
    /// Removes the subscription made on load so the view model keeps no reference to this closed
    /// window through its event.
    /// </summary>
    private void PatientNeuManuellWindow_OnClosed(object sender, EventArgs e)
    {
      if (!(this.DataContext is PatientNeuManuellViewModel vm))
        return; 

      vm.NachKasseGesucht -= VmOnNachKasseGesucht;
    }
  }
}
