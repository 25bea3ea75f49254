/*
 * Toggle button that carries two images, one per state, as dependency properties for its template
 * to choose between. It has no logic of its own and takes its look from a theme style keyed by
 * this type.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LANMELOR {

    public class ToggleSwitch2 : ToggleButton {

        public static readonly DependencyProperty ImageOnProperty =
            DependencyProperty.Register(nameof(ImageOn), typeof(ImageSource), typeof(ToggleSwitch2));

        public static readonly DependencyProperty ImageOffProperty =
            DependencyProperty.Register(nameof(ImageOff), typeof(ImageSource), typeof(ToggleSwitch2));

        static ToggleSwitch2() {

            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch2),
                new FrameworkPropertyMetadata(typeof(ToggleSwitch2)));
        }

        /// <summary>
        /// Neither image has a default, so each stays null unless it is set.
        /// </summary>
        public ImageSource ImageOn {
            get { return (ImageSource)GetValue(ImageOnProperty); }
            set { SetValue(ImageOnProperty, value); }
        }
        public ImageSource ImageOff {
            get { return (ImageSource)GetValue(ImageOffProperty); }
            set { SetValue(ImageOffProperty, value); }
        }
    }

}
