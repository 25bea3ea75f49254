/*
 * Code-behind that builds the window from its XAML and adds no logic.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class LizenzKaputtWindow : Window, IViewBase
    {
        public LizenzKaputtWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
