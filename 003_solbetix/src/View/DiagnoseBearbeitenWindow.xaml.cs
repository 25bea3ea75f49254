/*
 * Code-behind for a window that edits a diagnosis. On load it puts focus in the search box when no
 * code is shown yet, writes tooltips that join a label with the shortcut configured for that
 * action, and moves the calendar to the diagnosis date. Keys pressed anywhere in the window go
 * first to the view model, which decides whether they are consumed. Arrow down leaves the search
 * box for the result list, and picking a date closes the calendar popup. Validation checks only
 * the date text box.
 */
using solbetix.KeyBindings;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for DiagnoseBearbeitenWindow.xaml
    /// </summary>
    public partial class DiagnoseBearbeitenWindow : Window, IViewBase, IViewValidation
    {
        public DiagnoseBearbeitenWindow()
        {
            InitializeComponent();
        }

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region IViewValidation

        public bool HasValidationErrors()
        {
            return TextBoxDatum.HasInvalidDate();
        }

        #endregion

        #region Window-Events

        private void DiagnoseBearbeitenWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes this setup run once, even if Loaded is raised again later.
            Loaded -= DiagnoseBearbeitenWindow_OnLoaded;

            if (string.IsNullOrEmpty(CodeTextBlock.Text))
            {
                SuchTextBox.Focus();
            }

            // Tastenkürzel in Tooltips anzeigen
            var kbm = ServiceLocator.Get<KeyBindingManager>(false);
            // When no binding exists for the action in the new-diagnosis group, the tooltip is
            // just the label; otherwise the key name follows on a second line, for example "Links"
            // followed by the key for "diaglinks".
            void SetShortcut(FrameworkElement element, string beschreibung, string actionId)
            {
                var kb = kbm.GetKeyBinding(AppAction.GroupNeueDiagnose.Id, actionId);
                element.ToolTip = kb == null
                    ? beschreibung
                    : beschreibung + "\n" + KeyBindingManager.GetKeyName(kb.Key, kb.ModifierKeys);
            }

            SetShortcut(ButtonQualiV,   "Verdacht",      "diagverdacht");
            SetShortcut(ButtonQualiG,   "Gesichert",     "diaggesichert");
            SetShortcut(ButtonQualiZ,   "Zustand nach",  "diagzustand");
            SetShortcut(ButtonQualiA,   "Ausschluss",    "diagausschluss");
            SetShortcut(ButtonLokiL,    "Links",         "diaglinks");
            SetShortcut(ButtonLokiR,    "Rechts",        "diagrechts");
            SetShortcut(ButtonLokiB,    "Beidseitig",    "diagbeidseits");

            // Kalender soll nicht den aktuellen Monat haben sondern den, des zur Diagnose passende Datum
            if (DataContext is DiagnoseBearbeitenViewModel dm)
            {
                // Setting SelectedDate can raise SelectedDatesChanged; the popup is closed at this
                // point, so that handler does not move focus.
                DatumKalender.DisplayDate = dm.Diagnose.Datum.AsDate;
                DatumKalender.SelectedDate = DatumKalender.DisplayDate;
            }
        }

        private void SuchTextBox_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {

            // Only arrow down with results present is intercepted; every other key still reaches
            // the text box.
            if (e.Key == Key.Down && SuchergebnisListeBox.HasItems)
            {
                e.Handled = true;
                SuchergebnisListeBox.Focus();

                if (SuchergebnisListeBox.SelectedItem == null)
                {
                    SuchergebnisListeBox.SelectedItem = SuchergebnisListeBox.Items[0];
                    // The container can be null if the list has not generated it yet; the list box
                    // itself still keeps focus.
                    if (SuchergebnisListeBox.ItemContainerGenerator.ContainerFromItem(SuchergebnisListeBox.Items[0]) is ListBoxItem item)
                    {
                        item.Focus();
                    }
                }
            }
        }

        private void DiagnoseBearbeitenWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Wenn das Windows-Kontextmenü geöffnet wird, wird anstelle von 'F10' sonst 'System' für die
            // Taste gesendet. In diesem Fall muss 'SystemKey' als Taste genommen werden.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (DataContext is DiagnoseBearbeitenViewModel vm)
            {
                // The handler runs in the preview phase, so the view model sees keys before the
                // focused control. Keys it does not handle pass on.
                e.Handled = vm.HandleKeyPress(key, e.KeyboardDevice.Modifiers);
            }
        }

        private void Calendar_OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Focus returns to the search box only when the date was picked in the open popup, not
            // when it was set in code while the popup was closed.
            if (CalendarPopup.IsOpen)
            {
                SuchTextBox.Focus();
            }

            CalendarPopup.IsOpen = false;
        }

        #endregion

    }
}
