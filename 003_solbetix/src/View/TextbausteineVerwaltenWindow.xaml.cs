/*
 * Window code-behind whose constructor loads the XAML; the IViewBase Dispose is empty.
 */
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class TextbausteineVerwaltenWindow : Window, IViewBase
    {
        public TextbausteineVerwaltenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
