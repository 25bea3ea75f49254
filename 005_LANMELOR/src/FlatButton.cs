/*
 * A Button that takes its default style from a theme style keyed to FlatButton.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANMELOR
{
  public class FlatButton : Button
  {
    static FlatButton() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (FlatButton), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (FlatButton)));
  }
}
