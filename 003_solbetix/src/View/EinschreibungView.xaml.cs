/*
 * User control code-behind that does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace solbetix.View {
    /// <summary>
    /// Interaktionslogik für EinschreibungView.xaml
    /// </summary>
    public partial class EinschreibungView : UserControl {
        public EinschreibungView() {
            InitializeComponent();
        }
    }
}
