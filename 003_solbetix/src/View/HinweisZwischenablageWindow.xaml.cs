/*
 * A window that only loads its XAML content; its Dispose is empty.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class HinweisZwischenablageWindow : Window, IViewBase
    {
        public HinweisZwischenablageWindow()
        {
            InitializeComponent();
        }

        public void Dispose() { }
    }
}
