/*
 * Code-behind for a user-editing dialog. It pushes the text of its two password boxes into
 * BenutzerBearbeitenViewModel as they change, and its Dispose is empty.
 */
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class BenutzerBearbeitenWindow : Window, IViewBase
{
    public BenutzerBearbeitenWindow()
    {
        InitializeComponent();
    }

    #region IDisposable

    public void Dispose()
    {
    }

    #endregion

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model.
    /// </summary>
    private void Passwort1Box_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Nothing is copied while DataContext is another type. Each change copies the whole
        // current text, so the view model is up to date after the next change.
        if (DataContext is BenutzerBearbeitenViewModel vm) vm.Passwort1 = Passwort1Box.Password;
    }

    private void Passwort2Box_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is BenutzerBearbeitenViewModel vm) vm.Passwort2 = Passwort2Box.Password;
    }
}
