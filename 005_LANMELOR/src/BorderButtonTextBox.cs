/*
 * Adds a command and a tooltip text to BorderTextBox as dependency properties, so both can be
 * bound from XAML. The static constructor points the default style key at this type. Per the
 * assembly's ThemeInfo, WPF then looks up the style in this assembly's Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Input;

namespace LANMELOR
{
  /// <summary>
  /// BorderTextBox with a button beside the text, e.g. to open a picker; the button runs ButtonCommand.
  /// </summary>
  public class BorderButtonTextBox : BorderTextBox
  {
    /// <summary>
    /// Registered without metadata, so both properties are null until set or bound.
    /// </summary>
    public static readonly DependencyProperty ButtonCommandProperty = DependencyProperty.Register(nameof(ButtonCommand), typeof(ICommand), typeof(BorderButtonTextBox));
    public static readonly DependencyProperty ButtonToolTipProperty = DependencyProperty.Register(nameof(ButtonToolTip), typeof(string), typeof(BorderButtonTextBox));

    /// <summary>
    /// Without this override, the control would keep using BorderTextBox's default style.
    /// </summary>
    static BorderButtonTextBox() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (BorderButtonTextBox), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderButtonTextBox)));

    public ICommand ButtonCommand
    {
      get => (ICommand) this.GetValue(BorderButtonTextBox.ButtonCommandProperty);
      set => this.SetValue(BorderButtonTextBox.ButtonCommandProperty, (object) value);
    }

    public string ButtonToolTip
    {
      get => (string) this.GetValue(BorderButtonTextBox.ButtonToolTipProperty);
      set => this.SetValue(BorderButtonTextBox.ButtonToolTipProperty, (object) value);
    }
  }
}
