/*
 * Code-behind for a WPF window with no logic of its own beyond loading its XAML layout and an
 * empty IViewBase Dispose.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KostenträgerBearbeitenWindow.xaml
    /// </summary>
    public partial class KostenträgerBearbeitenWindow : Window , IViewBase
    {
        public KostenträgerBearbeitenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }
    }
}
