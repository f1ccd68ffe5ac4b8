/*
 * Picks a right margin from two Visibility values: 62 if either one is Visible, otherwise 12. It
 * returns null when fewer than two values are supplied.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalreFen.AToWviewConvert
{
    /// <summary>
    /// 单工具按钮工具可见检测
    /// </summary>
    public class MarginMulitConvert : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            int _1 = 0, _2 = 0;
            if (null != values && values.Length > 1)
            {
                // A bound value that is not a Visibility throws InvalidCastException here.
                var _vis = (System.Windows.Visibility)values[0];
                _1 = ToolVis(_vis);
                _vis = (System.Windows.Visibility)values[1];
                _2 = ToolVis(_vis);
            }
            else
                return null;

            // The OR of the two 0/1 flags is 1 when either tool is visible.
            if ((_1 | _2) == 1)
            {
                return new Thickness(0, 0, 62, 0);
            }
            else
                return new Thickness(0, 0, 12, 0);
        }

        private int ToolVis(System.Windows.Visibility vis)
        {
            if (vis == System.Windows.Visibility.Visible)
            {
                return 1;
            }
            else
                return 0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way only, so converting back is rejected.
            throw new NotSupportedException();
        }
    }
}
