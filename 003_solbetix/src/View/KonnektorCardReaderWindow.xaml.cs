/*
 * Code-behind for a WPF window that only loads its XAML-defined layout and implements IViewBase
 * with an empty Dispose.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;


namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KonnektorCardReaderWindow.xaml
    /// </summary>
    public partial class KonnektorCardReaderWindow : Window , IViewBase
    {
        public KonnektorCardReaderWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }
    }
}
