/*
 * One-way WPF converter that gives true only when the bound boxed int equals 1, so 0 or 2 give
 * false; converting back transfers nothing.
 */
using System.Globalization;
using System.Windows.Data;

namespace ExpressTools.URLCommands
{
    public class CountToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)value == 1;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
