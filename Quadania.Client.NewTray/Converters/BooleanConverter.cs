using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Quadania.Client.NewTray.Converters
{
    /// <summary>
    /// Converts true to True and anything else to False; converting back gives true only for True.
    /// </summary>
    public class BooleanConverter<T> : IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T t && EqualityComparer<T>.Default.Equals(t, True);
        }
    }
}
