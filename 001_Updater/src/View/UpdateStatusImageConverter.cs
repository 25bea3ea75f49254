/*
 * Picks one of five configurable images for an update's numeric Status, for use in WPF bindings.
 * The images are set as properties, usually from XAML, and the binding is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Updater.View
{
    public class UpdateStatusImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives no image instead of throwing.
            if (value == null)
                return null;

            // This unboxing cast needs a boxed int such as UpdateItem.Status. Any other type
            // throws InvalidCastException.
            var status = (int)value;
            switch (status)
            {
                case 0:
                    return NormalImage;
                case 1:
                    return DownloadingImage;
                case 2:
                    return DownloadedImage;
                case 3:
                    return InstallingImage;
                case 4:
                    return InstalledImage;
                default:
                    // Only codes 0 to 4 are mapped. A value such as 5 throws instead of falling
                    // back to NormalImage.
                    throw new ArgumentException("Ungültiger Status");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public ImageSource NormalImage { get; set; }
        public ImageSource DownloadingImage { get; set; }
        public ImageSource DownloadedImage { get; set; }
        public ImageSource InstallingImage { get; set; }
        public ImageSource InstalledImage { get; set; }
    }
}
