using System.Windows;
using System.Windows.Controls;

namespace LANMELOR
{
  public enum AwesomeIconKind
  {
    None,
    Eye,
    PlusCircle,
    Edit,
    ClockOutline,
    QuestionCircle,
    DownloadCloudOutline,
    SignOut,
  }

  /// <summary>
  /// Icon drawn in the Foreground brush; the default style gives each Kind a plain geometry, None stays blank.
  /// </summary>
  public class AwesomeIcon : Control
  {
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(AwesomeIconKind), typeof(AwesomeIcon));

    static AwesomeIcon() => FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (AwesomeIcon), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (AwesomeIcon)));

    public AwesomeIconKind Kind
    {
      get => (AwesomeIconKind) this.GetValue(AwesomeIcon.KindProperty);
      set => this.SetValue(AwesomeIcon.KindProperty, (object) value);
    }
  }
}
