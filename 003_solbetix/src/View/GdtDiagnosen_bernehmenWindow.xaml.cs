/*
 * A window that only loads its XAML-defined content; its IViewBase Dispose is empty.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class GdtDiagnosenÜbernehmenWindow : Window, IViewBase
    {
        public GdtDiagnosenÜbernehmenWindow()
        {
            InitializeComponent();
        }

        public void Dispose() { }
    }
}
