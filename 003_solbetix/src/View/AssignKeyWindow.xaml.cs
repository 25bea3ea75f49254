/*
 * Dialog that captures one keyboard shortcut. Escape closes it with a false result. An accepted
 * key and the held modifiers are written into AssignKeyViewModel, and the dialog closes with a
 * true result. Keys outside F1 to F12 count only while Alt or Ctrl is held.
 */
using System.Windows;
using System.Windows.Input;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class AssignKeyWindow : Window, IViewBase
{
    public AssignKeyWindow()
    {
        InitializeComponent();
    }

    private bool IsValidShortcutKey(Key key)
    {
        // Rejects keys that come before D0 in the Key enum, the lock, browser and media range, the
        // Windows to Sleep range, and F1.
        if (key < Key.D0 || (key is >= Key.NumLock and <= Key.LaunchApplication2) || (key is >= Key.LWin and <= Key.Sleep) || key == Key.F1)
        {
            return false;
        }

        return true;
    }


    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every key press is swallowed, including rejected ones, so none reaches the dialog's
        // controls.
        e.Handled = true;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
        if (pressed == Key.Escape)
        {
            DialogResult = false;
            return;
        }

        if (IsValidShortcutKey(pressed))
        {
            var isValid = true;
            
            // außer F1 bis F12 benötigen alle Tasten Alt oder Strg
            if (pressed is < Key.F1 or > Key.F12)
            {
                isValid = (e.KeyboardDevice.Modifiers & ModifierKeys.Alt) > 0 || (e.KeyboardDevice.Modifiers & ModifierKeys.Control) > 0;
            }

            if (!isValid) return;
            
            // Without this view model the key is dropped and the dialog stays open.
            if (!(DataContext is AssignKeyViewModel model)) return;

            model.PressedKey = pressed;
            model.ModifierKeys = e.KeyboardDevice.Modifiers;
            DialogResult = true;
        }
    }

    #region IDisposable

    public void Dispose()
    {
    }

    #endregion
}
