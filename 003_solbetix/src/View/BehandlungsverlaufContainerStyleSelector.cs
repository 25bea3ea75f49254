/*
 * Picks a WPF item container style from each item's runtime type, returning one of two settable
 * styles, or null for null or unmatched items, in which case the selector supplies no style.
 */
using System.Windows;
using System.Windows.Controls;
using solbetix.ViewModel;

namespace solbetix.View
{
    public class BehandlungsverlaufContainerStyleSelector : StyleSelector
    {
        public override Style? SelectStyle(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }

            // The checks run in order, so an item matching neither view model type falls through
            // to null.
            if (item is EinschreibungViewModel)
            {
                return EinschreibungStyle;
            }
            else if (item is ScheinViewModel)
            {
                return ScheinStyle;
            }

            return null;
        }

        public Style? EinschreibungStyle { get; set; }

        public Style? ScheinStyle { get; set; }
    }
}
