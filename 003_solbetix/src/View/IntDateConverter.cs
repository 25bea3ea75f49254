using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using solbetix.Model;

namespace solbetix.View
{
    /// <summary>
    /// Shows an IntDate as dd.MM.yyyy and reads typed text back. Empty text is the null date; text
    /// that is no date leaves the value as it was and marks the box invalid, which
    /// BorderTextBox.HasInvalidDate reports.
    /// </summary>
    public class IntDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text)) return IntDate.Null;
            return IntDate.TryParse(text, out var datum) ? datum : DependencyProperty.UnsetValue;
        }
    }
}
