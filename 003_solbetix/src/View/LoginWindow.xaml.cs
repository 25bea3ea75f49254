/*
 * Code-behind for a login window that copies the PasswordBox text into a LoginViewModel and runs
 * its OkCommand on a left double-click or Enter once a user is selected. The view model is read
 * from DataContext on first use and cached for all handlers. On load the window may grow, chooses
 * where focus goes and preselects a lone user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELMEDOR.Core.View;
using LANMELOR;
using solbetix.ViewModel;

namespace solbetix.View
{
    public partial class LoginWindow : Window, IViewBase
    {
        /// <summary>
        /// Stays null while DataContext is not a LoginViewModel, so each handler retries the
        /// lookup.
        /// </summary>
        private LoginViewModel vm;

        public LoginWindow()
        {
            InitializeComponent();
        }

        private void PasswordTextBox_OnPasswordChanged(object sender, EventArgs e)
        {
            if (vm == null) vm = DataContext as LoginViewModel;
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied on every change.
            if (vm != null) vm.Password = PasswordTextBox.Password;
        }

        private void UserListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            if (vm == null) vm = DataContext as LoginViewModel;
            if (vm?.SelBenutzer == null) return;
            vm.OkCommand.Execute(null);
        }

        private void BenutzerListBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            if (vm == null) vm = DataContext as LoginViewModel;
            if (vm?.SelBenutzer == null) return;
            vm.OkCommand.Execute(null);
        }

        private void PasswordTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box confirms just as it does in the user list.
            BenutzerListBox_OnKeyDown(sender, e);
        }

        private void BenutzerListBox_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // After a user is picked, focus moves to the password box so typing can start at once.
            if (BenutzerListBox.SelectedItem != null && PasswordTextBox.Visibility == Visibility.Visible)
            {
                PasswordTextBox.Focus();
            }
        }

        private void LoginWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= LoginWindow_OnLoaded;

            if (BenutzerListBox.Items.Count > 4)
            {
                // With a 1040 work area and Height 500 there are 540 spare, so the window grows to
                // 700 and moves up 100 to stay centered.
                if (SystemParameters.WorkArea.Height - Height > 200.0)
                {
                    Height += 200.0;
                    Top -= 100.0;
                }
            }
            if (PasswordTextBox.Visibility == Visibility.Visible)
                 PasswordTextBox.Focus();
            else BenutzerListBox.Focus();

            // A single user is preselected, so Enter works without clicking.
            if (BenutzerListBox.Items.Count == 1) BenutzerListBox.SelectedItem = BenutzerListBox.Items[0];
        }

        public void Dispose()
        {
        }
    }
}
