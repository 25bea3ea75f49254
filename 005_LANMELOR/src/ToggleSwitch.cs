/*
 * Toggle button that shows one of two captions. Checking copies TextOn into CurrentText and
 * unchecking copies TextOff, so a template can display CurrentText. EndInit sets the starting
 * caption once markup initialization ends. ActiveColor defaults to a blue brush.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LANMELOR {
    public class ToggleSwitch : ToggleButton {
        public static readonly DependencyProperty TextOffProperty =
            DependencyProperty.Register(nameof(TextOff), typeof(string), typeof(ToggleSwitch), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty TextOnProperty =
            DependencyProperty.Register(nameof(TextOn), typeof(string), typeof(ToggleSwitch), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ActiveColorProperty =
            DependencyProperty.Register(nameof(ActiveColor), typeof(Brush), typeof(ToggleSwitch), new UIPropertyMetadata(Brushes.DodgerBlue));

        /// <summary>
        /// There is no default value, so this stays null until EndInit or a check change writes it.
        /// </summary>
        public static readonly DependencyProperty CurrentTextProperty =
            DependencyProperty.Register(nameof(CurrentText), typeof(string), typeof(ToggleSwitch));


        static ToggleSwitch() {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
        }

        protected override void OnChecked(RoutedEventArgs e) {
            base.OnChecked(e);
            // Later edits to TextOn or TextOff are not copied here until the next state change.
            CurrentText = TextOn;
        }
        protected override void OnUnchecked(RoutedEventArgs e) {
            base.OnUnchecked(e);
            CurrentText = TextOff;
        }

        /// <summary>
        /// This covers a switch loaded unchecked, which raises no Unchecked, and texts that are
        /// assigned after IsChecked; a null IsChecked picks TextOff.
        /// </summary>
        public override void EndInit() {
            base.EndInit();
            CurrentText = (IsChecked == true) ? TextOn : TextOff;
        }

        public string TextOff {
            get { return (string)GetValue(TextOffProperty); }
            set { SetValue(TextOffProperty, value); }
        }

        public string TextOn {
            get { return (string)GetValue(TextOnProperty); }
            set { SetValue(TextOnProperty, value); }
        }

        public Brush ActiveColor {
            get { return (Brush)GetValue(ActiveColorProperty); }
            set { SetValue(ActiveColorProperty, value); }
        }

        public string CurrentText {
            get { return (string)GetValue(CurrentTextProperty); }
            set { SetValue(CurrentTextProperty, value); }
        }
    }
}
