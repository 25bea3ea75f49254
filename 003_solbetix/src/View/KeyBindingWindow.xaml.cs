/*
 * Code-behind for a WPF window whose constructor only loads the XAML layout; Dispose is empty.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;


namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KeyBindingWindow.xaml
    /// </summary>
    public partial class KeyBindingWindow : Window , IViewBase
    {
        public KeyBindingWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }
    }
}
