/*
 * Tab header control with an image held in a dependency property, so styles and bindings can set
 * it, plus a text label; WPF looks up its theme style under this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LANMELOR {
    public class SettingsTabItem : TabItem {

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(SettingsTabItem));

        static SettingsTabItem() {

            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsTabItem),
                new FrameworkPropertyMetadata(typeof(SettingsTabItem)));
        }
        /// <summary>
        /// Plain property with no change notification, so it cannot be a binding target.
        /// </summary>
        public string Label { get; set; }
        public ImageSource ImageSource {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
    }
}
