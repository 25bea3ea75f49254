/*
 * Code-behind with no logic beyond loading its XAML; the Dispose that IViewBase requires is empty.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View {
    /// <summary>
    /// Interaktionslogik für EingeleseneKarteVerarbeitenWindow.xaml
    /// </summary>
    public partial class EingeleseneKarteVerarbeitenWindow : Window, IViewBase {
        public EingeleseneKarteVerarbeitenWindow() {
            InitializeComponent();
        }

        public void Dispose() {
        }
    }
}
