/*
 * A Selector that shows its items as a labelled group in its default style, with an Orientation
 * property that defaults to Vertical. In the designer, the constructor fills ItemsSource with four
 * sample strings so the layout can be previewed. At run time the items come from whoever sets
 * ItemsSource or Items.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LANMELOR
{
  public class BorderRadioGroup : Selector // RadioButton-Gruppe mit Rahmen und Label
  {
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(BorderRadioGroup));
    /// <summary>
    /// Vertical applies unless a style or caller sets Orientation.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(BorderRadioGroup), (PropertyMetadata) new PropertyMetadata((object) Orientation.Vertical));

    public BorderRadioGroup()
    {
      // Outside design mode the constructor does nothing and leaves ItemsSource unset.
      if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode((DependencyObject) this))
        return;
      this.ItemsSource = (IEnumerable) new List<string>()
      {
        "Lorem",
        "Ipsum",
        "Dolor",
        "Sit Amet"
      };
    }

    static BorderRadioGroup() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderRadioGroup), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderRadioGroup)));

    [Category("Common")]
    public string Label
    {
      get => (string) this.GetValue(BorderRadioGroup.LabelProperty);
      set => this.SetValue(BorderRadioGroup.LabelProperty, (object) value);
    }

    public Orientation Orientation
    {
      get => (Orientation) this.GetValue(BorderRadioGroup.OrientationProperty);
      set => this.SetValue(BorderRadioGroup.OrientationProperty, (object) value);
    }
  }
}
