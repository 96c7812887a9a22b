using System;
using System.Globalization;
using System.Windows.Data;

namespace ArcGIS.UserControls
{
    /// <summary>
    /// Hands the bound values on as one object[] command parameter, in binding order.
    /// </summary>
    public class MultiValueConverter : IMultiValueConverter
    {
        /// <summary>
        /// The array is copied because the binding reuses the one it passes in.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
        }

        /// <summary>
        /// 只写实现
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
