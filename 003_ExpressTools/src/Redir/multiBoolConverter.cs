/*
 * Two WPF multi-value converters reduce several bound values to one result: any boxed true hides
 * an element or yields true, and an empty set or one with no true yields Visible or false. Both
 * converters work one way only, and ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace ExpressTools.Redir
{
    public class MultiBoolsToVisConverter : IMultiValueConverter
    {
        /// <summary>
        /// 多个bool值转换为Visibility
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With an empty values array the loop does not run and the element stays Visible.
            foreach (var t in values)
            {
                // Only a boxed true counts: null, an unset binding or a value of another type
                // counts as false.
                if (t is true)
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
    public class MultiBoolsToBoolConverter : IMultiValueConverter
    {
        /// <summary>
        /// 多个bool值转换为bool
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (var t in values)
            {
                // The first true found settles the result, so later values are not examined.
                if (t is true)
                {
                    return true;
                }
            }

            // False is returned for an empty array as well.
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
