/*
 * A window that only loads its XAML content; Dispose is empty.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class HilfeWindow : Window, IViewBase
    {
        public HilfeWindow()
        {
            InitializeComponent();
        }

        public void Dispose() { }
    }
}
