/*
 * Code-behind for an edit window whose validation reports an error when any of its three date text
 * boxes holds an invalid date. Dispose releases nothing.
 */
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View {
    /// <summary>
    /// Interaktionslogik für EinschreibungBearbeitenWindow.xaml
    /// </summary>
    public partial class EinschreibungBearbeitenWindow : Window, IViewBase, IViewValidation {
        public EinschreibungBearbeitenWindow() {
            InitializeComponent();
        }

        public void Dispose() {
        }

        public bool HasValidationErrors()
        {
            // The checks short-circuit, so checking stops at the first invalid date.
            return TextBoxDatumBestätigt.HasInvalidDate()
                   || TextBoxDatumEinschreibung.HasInvalidDate()
                   || TextBoxDatumÜbermittlung.HasInvalidDate();
        }
    }
}
