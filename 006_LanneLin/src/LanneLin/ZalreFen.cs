/*
 * Two WPF binding converters map a bool to Visibility, one direct and one inverted; hidden
 * elements use Collapsed, so they take no layout space.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace LanneLin
{
    /// <summary>
    /// bool 转 Visibility
    /// </summary>
    public class BoolToVisablyConvert : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            
                // value must be a boxed bool; null or any other type makes the cast throw.
                if ((bool)value) { return Visibility.Visible; }
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: binding back from Visibility throws NotSupportedException.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// bool 取反后转 Visibility
    /// </summary>
    public class BoolToVisablyReversalConvert : System.Windows.Data.IValueConverter
    { 

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // true hides and false shows, the inverse of BoolToVisablyConvert.
            if ((bool)value) return Visibility.Collapsed;
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
