using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using solbetix.Model;

namespace solbetix.View
{
    /// <summary>
    /// Shows an IntDate as text ("dd.MM.yyyy") or as a calendar date and reads it back. Text that
    /// is no date is refused, so the box reports a validation error (HasInvalidDate). As a
    /// multi-value converter it tells whether a calendar day (first value) is one of a set of days
    /// (second value), to highlight those days.
    /// </summary>
    public class IntDateConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not IntDate datum) return null;
            if (targetType == typeof(string) || targetType == typeof(object)) return datum.ToString();
            return datum.IsNull ? null : datum.AsDate;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime tag) return new IntDate(tag);
            return IntDate.TryParse(value as string, out var datum) && datum.IsValid(true) ? datum : DependencyProperty.UnsetValue;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length == 2 && values[0] is DateTime tag && values[1] is ICollection<DateTime> tage && tage.Contains(tag.Date);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
