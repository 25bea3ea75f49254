/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined layout, adding
 * no behaviour.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KostenträgerListItem.xaml
    /// </summary>
    public partial class KostenträgerListItem : UserControl
    {
        public KostenträgerListItem()
        {
            InitializeComponent();
        }
    }
}
