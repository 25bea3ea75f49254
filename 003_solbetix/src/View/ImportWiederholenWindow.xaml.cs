/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined layout; it implements
 * IViewBase with a Dispose that does nothing.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;


namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for ImportWiederholenWindow.xaml
    /// </summary>
    public partial class ImportWiederholenWindow : Window , IViewBase
    {
        public ImportWiederholenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }
    }
}
