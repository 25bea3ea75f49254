/*
 * A combo box with a Label property, styled by its own default style keyed to the class type. The
 * first time it receives focus, and only if it is editable, it hands that focus on to the text box
 * inside the template's toggle button so typing can start at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LANMELOR
{
  public class BorderComboBox : ComboBox
  {
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(BorderComboBox));
    private bool firstFocus = true;

    static BorderComboBox()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderComboBox), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderComboBox)));
      // Local tab navigation keeps Tab moving among the elements inside the control before it
      // moves on.
      KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof(BorderComboBox), (PropertyMetadata) new FrameworkPropertyMetadata((object) KeyboardNavigationMode.Local));
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
      base.OnGotFocus(e);
      // Only the very first focus is forwarded; the flag is cleared even when the box is not
      // editable, so making it editable later changes nothing here.
      if (!this.firstFocus)
        return;
      this.firstFocus = false;
      if (!this.IsEditable)
        return;
      ToggleButton toggleButton = this.GetTemplateChild("PART_ToggleButton") as ToggleButton;
      (toggleButton?.Template.FindName("PART_TextBox", (FrameworkElement) toggleButton) as TextBox)?.Focus();
    }

    [Category("Common")]
    public string Label
    {
      get => (string) this.GetValue(BorderComboBox.LabelProperty);
      set => this.SetValue(BorderComboBox.LabelProperty, (object) value);
    }
  }
}
