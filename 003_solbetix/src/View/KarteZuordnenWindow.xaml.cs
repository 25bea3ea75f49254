/*
 * Code-behind for a WPF window that, once loaded, gives an embedded frame the patient-search part
 * of its view model as the frame's own DataContext.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VELMEDOR.Core.View;
using LANMELOR;
using solbetix.ViewModel;

namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KarteZuordnenWindow.xaml
    /// </summary>
    public partial class KarteZuordnenWindow : Window, IViewBase
    {
        public KarteZuordnenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }

        private void KarteZuordnenWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler first means a later Loaded event cannot repeat the assignment.
            Loaded -= KarteZuordnenWindow_OnLoaded;
            var vm = DataContext as KarteZuordnenViewModel;
            // Without a KarteZuordnenViewModel as DataContext, the frame's DataContext is left
            // unchanged.
            if (vm == null) return;

            PatSuchFrame.DataContext = vm.PatientSuchViewModel;
        }
    }
}
