/*
 * Connects this window to a NeueLeistung2ViewModel, which it reads from DataContext each time
 * instead of storing it. Key presses go to the view model, which decides whether they count as
 * handled. The window drops mouse capture that the calendar's day buttons or items take. When the
 * view model asks, the window moves the calendar to the view model's date. The subscription made
 * on load is removed in Dispose.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for NeueLeistung2Window.xaml
/// </summary>
public partial class NeueLeistung2Window : Window, IViewBase, IViewValidation
{
   public NeueLeistung2Window()
   {
      InitializeComponent();
   }

   public void Dispose()
   {
      if (DataContext is ViewModel.NeueLeistung2ViewModel vm)
      {
         vm.ZumAktuellenDatumScrollen -= VmOnZumAktuellenDatumScrollen;
      }
   }

   private void Calendar_OnGotMouseCapture(object sender, MouseEventArgs e)
   {
      if (e.OriginalSource is UIElement elementPressed)
      {
         // Without this, the calendar keeps the mouse after a day is picked, and the next click
         // elsewhere only ends that capture.
         if (elementPressed is CalendarDayButton || elementPressed is CalendarItem)
         {
            elementPressed.ReleaseMouseCapture();
         }
      }
   }

   private void NeueLeistungWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
   {
      // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the view
      // model still gets Alt combinations as the actual key.
      Key testkey = e.Key == Key.System ? e.SystemKey : e.Key;

      if (DataContext is ViewModel.NeueLeistung2ViewModel vm)
      {
         e.Handled = vm.HandleKeyPress(testkey, e.KeyboardDevice.Modifiers);
      }
   }
   
   /// <summary>
   /// The calendar follows the view model's request to show the current date; Dispose detaches.
   /// </summary>
   private void NeueLeistungWindow_OnLoaded(object sender, RoutedEventArgs e)
   {
      if (DataContext is ViewModel.NeueLeistung2ViewModel vm)
      {
         vm.ZumAktuellenDatumScrollen += VmOnZumAktuellenDatumScrollen;
      }
   }
   
   private void VmOnZumAktuellenDatumScrollen(object sender, EventArgs e)
   {
      if (DataContext is ViewModel.NeueLeistung2ViewModel vm)
      {
         LeistungKalender.DisplayDate = vm.Datum.AsDate;
      }
   }

   public bool HasValidationErrors()
   {
      // Only an unparsable date in the date text box counts as a validation error.
      return DatumTextBox.HasInvalidDate();
   }
}
