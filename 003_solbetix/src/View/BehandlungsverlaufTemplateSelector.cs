/*
 * Chooses a WPF data template for each list item from its runtime type, and for ScheinViewModel
 * items also from whether the wrapped Schein has a positive AbrechnungId. The three templates are
 * public settable properties, and null is returned for null or unrecognised items.
 */
using System.Windows;
using System.Windows.Controls;
using solbetix.ViewModel;

namespace solbetix.View
{
    public class BehandlungsverlaufTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }

            if (item is ScheinViewModel schein)
            {
                // An AbrechnungId of zero or less falls through to ScheinTemplate, so only ids of
                // 1 or more pick AbgerechneterScheinTemplate.
                if (schein.Schein.AbrechnungId > 0)
                {
                    return AbgerechneterScheinTemplate;
                }
                return ScheinTemplate;
            }
            else if (item is EinschreibungViewModel)
            {
                return EinschreibungTemplate;
            }

            return null;
        }

        public DataTemplate? AbgerechneterScheinTemplate { get; set; }
        public DataTemplate? ScheinTemplate { get; set; }
        public DataTemplate? EinschreibungTemplate { get; set; }
    }
}
