/*
 * A user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace solbetix.View
{
    public partial class GesundheitskarteView : UserControl
    {
        public GesundheitskarteView()
        {
            InitializeComponent();
        }
    }
}
