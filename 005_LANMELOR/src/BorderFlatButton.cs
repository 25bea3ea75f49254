/*
 * A Button that takes its look from the theme style keyed to its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANMELOR
{
  public class BorderFlatButton : Button
  {
    static BorderFlatButton() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (BorderFlatButton), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderFlatButton)));
  }
}
