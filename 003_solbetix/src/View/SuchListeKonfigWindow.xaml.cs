/*
 * Code-behind that only loads the window's XAML; it implements IViewBase, whose Dispose has
 * nothing to release here.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    /// <summary>
    /// Interaktionslogik für SuchListeKonfigWindow.xaml
    /// </summary>
    public partial class SuchListeKonfigWindow : Window, IViewBase
    {
        public SuchListeKonfigWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
