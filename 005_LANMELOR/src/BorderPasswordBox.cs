/*
 * A labelled password field built as a templated Control around an inner PasswordBox named
 * PART_PasswordBox. Once the template is in place, the first Loaded hooks up the inner box, the
 * surrounding borders and the label, so clicks on them and focus on the control itself all end up
 * in the inner box. The inner box's focus drives the Focused and Unfocused visual states. Each
 * password change recomputes the empty-hint visibility and raises this control's own
 * PasswordChanged. Password reads and writes the inner box directly and is not a dependency
 * property.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LANMELOR
{
  public class BorderPasswordBox : Control
  {
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(BorderPasswordBox));
    public static readonly DependencyProperty EmptyHintTextProperty = DependencyProperty.Register(nameof(EmptyHintText), typeof(string), typeof(BorderPasswordBox));
    public static readonly DependencyProperty EmptyHintTextVisibilityProperty = DependencyProperty.Register(nameof(EmptyHintTextVisibility), typeof(Visibility), typeof(BorderPasswordBox));

    static BorderPasswordBox()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderPasswordBox), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderPasswordBox)));
    }

    public BorderPasswordBox()
    {
      // Template parts exist only once the template is applied, so they are wired up on the first
      // Loaded that finds them; handled events are included.
      this.AddHandler(FrameworkElement.LoadedEvent, (Delegate) new RoutedEventHandler(this.TbLoaded), true);
    }

    protected override void OnGotFocus(RoutedEventArgs e)  // PasswordBox bekommt selbst nicht den Focus, sondern jedes einzelne Control innerhalb des Templates (gefunden bei Hyperlinks)
    {
      // The event is marked handled and focus is moved on to the inner box, which is where typing
      // has to land.
      e.Handled = true;
      PasswordBox passwordBox = this.GetTemplateChild("PART_PasswordBox") as PasswordBox;
      // Before the template is applied there is no inner box, and focus is left where it is.
      if (passwordBox == null)
        return;
      passwordBox.Focus();
      VisualStateManager.GoToState((FrameworkElement) this, "Focused", true);
    }

    private void TbLoaded(object sender, RoutedEventArgs e)
    {
      PasswordBox passwordBox = this.GetTemplateChild("PART_PasswordBox") as PasswordBox;
      if (passwordBox == null)
        return;
      // Wired once: a later Loaded (e.g. after switching tabs) would attach every handler again.
      this.RemoveHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(this.TbLoaded));
      // From here on each password change updates the hint and raises PasswordChanged, and clicks
      // on the four borders and the label, wired below, move focus into the inner box.
      passwordBox.PasswordChanged += new RoutedEventHandler(this.PwboxOnPasswordChanged);
      // The visual state follows the inner box rather than this control, because the inner box is
      // what holds keyboard focus.
      passwordBox.GotFocus += (RoutedEventHandler) ((o, args) => VisualStateManager.GoToState((FrameworkElement) this, "Focused", true));
      passwordBox.LostFocus += (RoutedEventHandler) ((o, args) => VisualStateManager.GoToState((FrameworkElement) this, "Unfocused", true));
      ((UIElement) this.GetTemplateChild("Border1")).MouseDown += new MouseButtonEventHandler(this.border_MouseDown);
      ((UIElement) this.GetTemplateChild("Border2")).MouseDown += new MouseButtonEventHandler(this.border_MouseDown);
      ((UIElement) this.GetTemplateChild("Border3")).MouseDown += new MouseButtonEventHandler(this.border_MouseDown);
      ((UIElement) this.GetTemplateChild("Border4")).MouseDown += new MouseButtonEventHandler(this.border_MouseDown);
      ((UIElement) this.GetTemplateChild("Label")).MouseDown += new MouseButtonEventHandler(this.border_MouseDown);
    }

    private void PwboxOnPasswordChanged(object sender, RoutedEventArgs e)
    {
      // The hint shows only while the password is empty and a hint text is set; typing "a"
      // collapses it, and deleting it shows the hint again.
      this.EmptyHintTextVisibility = string.IsNullOrEmpty(((PasswordBox) sender).Password) && !string.IsNullOrEmpty(this.EmptyHintText) ? Visibility.Visible : Visibility.Collapsed;
      EventHandler passwordChanged = this.PasswordChanged;
      if (passwordChanged == null)
        return;
      // Raised with this control as sender, so listeners never see the inner PasswordBox.
      passwordChanged((object) this, EventArgs.Empty);
    }

    private void border_MouseDown(object sender, MouseButtonEventArgs e) => (this.GetTemplateChild("PART_PasswordBox") as UIElement)?.Focus();

    [Category("Common")]
    public string Label
    {
      get => (string) this.GetValue(BorderPasswordBox.LabelProperty);
      set => this.SetValue(BorderPasswordBox.LabelProperty, (object) value);
    }

    [Category("Common")]
    public string EmptyHintText
    {
      get => (string) this.GetValue(BorderPasswordBox.EmptyHintTextProperty);
      set => this.SetValue(BorderPasswordBox.EmptyHintTextProperty, (object) value);
    }

    /// <summary>
    /// The setter is private and is only called from PwboxOnPasswordChanged, so the value is not
    /// recomputed until the password first changes.
    /// </summary>
    [Category("Common")]
    public Visibility EmptyHintTextVisibility
    {
      get => (Visibility) this.GetValue(BorderPasswordBox.EmptyHintTextVisibilityProperty);
      private set => this.SetValue(BorderPasswordBox.EmptyHintTextVisibilityProperty, (object) value);
    }

    public string Password
    {
      // Returns null while no template has been applied.
      get => (this.GetTemplateChild("PART_PasswordBox") as PasswordBox)?.Password;
      set => (this.GetTemplateChild("PART_PasswordBox") as PasswordBox).Password = value;
    }

    public event EventHandler PasswordChanged;
  }
}
