/*
 * WPF multi-binding converter that returns false as soon as any value is an int of 0, a bool of
 * false or a Visibility other than Visible. Other value types are ignored, so empty input, or
 * input made up only of ignored types, gives true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorvivo.Validation.Kit
{
    public class UserControlsEnabledConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            foreach (var value in values)
            {
                if (value is int && (int)value == 0) return false;
                if (value is bool && (bool)value == false) return false;
                if (value is Visibility && (Visibility)value != Visibility.Visible) return false;
            }
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("UserControlsEnabledConverter is a OneWay converter.");
        }
    }
}
