/*
 * Window code-behind that only loads its XAML; Dispose, required by IViewBase, releases nothing.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class TextbausteinBearbeitenWindow : Window, IViewBase
    {
        public TextbausteinBearbeitenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
