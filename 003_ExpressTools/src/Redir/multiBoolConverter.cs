using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace ExpressTools.Redir
{
    /// <summary>
    /// Hides the target when any bound value is true and shows it only when every value is false,
    /// null or not a bool; an empty values array gives Visible.
    /// </summary>
    public class MultiBoolsToVisConverter : IMultiValueConverter
    {
        /// <summary>
        /// 多个bool值转换为Visibility
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (var t in values)
            {
                // The cast through bool? makes a null or unset binding count as false instead of
                // throwing; a value of another type still throws.
                if (((bool?)t).GetValueOrDefault())
                {
                    return Visibility.Hidden;
                }
            }

            return Visibility.Visible;
        }

        /// <summary>
        /// 只写实现
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Logical OR over the bound values: true as soon as one is true, false for an empty array.
    /// </summary>
    public class MultiBoolsToBoolConverter : IMultiValueConverter
    {
        /// <summary>
        /// 多个bool值转换为bool
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (var t in values)
            {
                if (((bool?)t).GetValueOrDefault())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 只写实现
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
