/*
 * Turns a numeric status into one of six icons from the application's Icons folder, for display
 * through WPF data binding. Only the one-way direction exists: ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Quadania.Client.NewTray.Converters
{
    public class ValueToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value goes through ToString and int.Parse, so both 3 and "3" give
            // uninstalling.png. A null value, or text that is not an integer, throws before any
            // case is checked.
            switch (int.Parse(value.ToString()))
            {
                case 0:
                    return LoadIcon("/Icons/error.png");
                case 1:
                    return LoadIcon("/Icons/installed.png");
                case 2:
                    return LoadIcon("/Icons/installing.png");
                case 3:
                    return LoadIcon("/Icons/uninstalling.png");
                case 4:
                    return LoadIcon("/Icons/reinstalling.png");
                case 5:
                    return LoadIcon("/Icons/waiting.png");
                // Any number outside 0 to 5, for example 6 or -1, ends here with the offending
                // value in the message.
                default:
                    throw new NotImplementedException("value :" + value.ToString() + " is invalid value to convert");
            }
        }

        private BitmapImage LoadIcon(string iconPath)
        {
            return new BitmapImage(new Uri("pack://application:,,," + iconPath, UriKind.RelativeOrAbsolute));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
