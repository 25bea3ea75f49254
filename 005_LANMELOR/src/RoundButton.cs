/*
 * A Button whose default style is looked up by the RoundButton type instead of Button's.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANMELOR
{
  public class RoundButton : Button
  {
    static RoundButton() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (RoundButton), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (RoundButton)));
  }
}
