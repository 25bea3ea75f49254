/*
 * A WPF TabControl subclass that holds image size, tab padding and tab margin settings, and makes
 * the control use its own default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANMELOR
{
    public class SettingsTabControl : TabControl
    {
        /// <summary>
        /// These are plain properties, not dependency properties, so they cannot be binding targets
        /// and changing them raises no change notification.
        /// </summary>
        public int ImageSize { get; set; } = 16;
        public Thickness TabPadding { get; set; } = new(left: 8, top: 4, right: 32, bottom: 4);
        public Thickness TabMargin { get; set; } = new(left: 0, top: 4, right: 0, bottom: 4);

        /// <summary>
        /// Overriding the default style key makes WPF look up a theme style keyed to
        /// SettingsTabControl rather than using the TabControl one.
        /// </summary>
        static SettingsTabControl() => DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsTabControl), new FrameworkPropertyMetadata(typeof(SettingsTabControl)));
    }
}
