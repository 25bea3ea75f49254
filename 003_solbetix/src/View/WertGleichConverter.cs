using System;
using System.Globalization;
using System.Windows.Data;

namespace solbetix.View
{
    /// <summary>
    /// Checks a toggle button when the bound text equals the ConverterParameter; checking it sets
    /// the text to the parameter, unchecking clears it. Used for one-of-several choices such as
    /// the diagnosis certainty.
    /// </summary>
    public class WertGleichConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value as string, parameter as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? parameter : string.Empty;
        }
    }
}
