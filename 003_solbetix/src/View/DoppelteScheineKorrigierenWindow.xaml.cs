/*
 * Code-behind whose only logic stops the window from closing while its view model reports that it
 * is busy. Dispose releases nothing.
 */
using System.ComponentModel;
using solbetix.ViewModel;
using VELMEDOR.Core.View;
using System.Windows;

namespace solbetix.View {
    /// <summary>
    /// Interaktionslogik für DoppelteScheineKorrigierenWindow.xaml
    /// </summary>
    public partial class DoppelteScheineKorrigierenWindow : Window, IViewBase {
        public DoppelteScheineKorrigierenWindow() {
            InitializeComponent();
        }

        public void Dispose() { }

        private void DoppelteScheineKorrigierenWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // With any other DataContext, closing is never blocked.
            if (DataContext is DoppelteScheineKorrigierenViewModel vm)
            {
                // Schließen des Fenster verhindern solange ViewModel BusyState=true
                e.Cancel = vm.IsBusy;
            }
        }
    }
}
