/*
 * Code-behind for a WPF window that edits the Konfiguration of a KonnektorKonfigViewModel. The
 * PasswordBox value is copied by hand: into Konfiguration on every change, and from it once on
 * load when Basic authentication is set. A button lets the user pick a certificate file, asks for
 * its password and stores both only if the certificate loads.
 */
using System;
using System.IO;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using solbetix.Cardreader.Konnektor;
using VELMEDOR.Core.View;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;


namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KonnektorKonfigWindow.xaml
    /// </summary>
    public partial class KonnektorKonfigWindow : Window , IViewBase
    {
        public KonnektorKonfigWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Each change overwrites AuthPassword with the box's whole current text; without the view
        /// model the change is dropped.
        /// </summary>
        private void AuthPassword_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ViewModel.KonnektorKonfigViewModel;
            
            if(vm!=null)
                vm.Konfiguration.AuthPassword = AuthPassword.Password;
        }

        private void KonnektorKonfigWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching first keeps a later Loaded event from filling the box again.
            Loaded -= KonnektorKonfigWindow_OnLoaded;

            var vm = DataContext as ViewModel.KonnektorKonfigViewModel;

            if (vm == null)
                return;

            if (vm.Konfiguration.Authentication == KonnektorAuthMode.Basic)
            {
                // Setting Password here also raises PasswordChanged, which writes the same value
                // back.
                AuthPassword.Password = vm.Konfiguration.AuthPassword;
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
           
            OpenFileDialog ofd=new OpenFileDialog();
            ofd.Filter = "Zertifikate|*.cer;*.p12";

            if (ofd.ShowDialog(this) == true)
            {
                var vm = DataContext as ViewModel.KonnektorKonfigViewModel;

                if (vm == null)
                    return;


                var wertAbfrage = new WertAbfragenDialog();
                wertAbfrage.Owner = this;
                wertAbfrage.FrageTextBlock.Text = "Bitte geben Sie das Passwort für das Zertifikat an, falls vorhanden.";
                wertAbfrage.Title = "Password für Zertifikat";
                // Cancelling the prompt aborts the import; an empty answer is still used as the
                // password.
                if (wertAbfrage.ShowDialog() != true)
                    return;

                var pw = wertAbfrage.TextBox.Text;
            
                try
                {
                    // Configuration is updated only after the file loads as a certificate with
                    // this password; any failure, such as a wrong password or an unreadable file,
                    // shows the exception message and leaves the configuration unchanged.
                    var cert = new X509Certificate2(File.ReadAllBytes(ofd.FileName), pw,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    vm.Konfiguration.AuthCertificateFile = ofd.FileName;
                    vm.Konfiguration.AuthCertificatePassword = pw;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Fehler", MessageBoxButton.OK);
                }

            }
        }
    }
}
