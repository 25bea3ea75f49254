/*
 * Window code-behind: the constructor loads its XAML, and Dispose releases nothing.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class TodoErstellenWindow : Window, IViewBase
    {
        public TodoErstellenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
