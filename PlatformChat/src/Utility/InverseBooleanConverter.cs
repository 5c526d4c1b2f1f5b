/*
 * Binding converter that negates a bool in both directions and rejects any target type other than
 * bool.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PlatformChat.Utility
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The check is on the target type, not the value, so a null or non-bool value still
            // fails at the cast below.
            if (targetType != typeof(bool))
                throw new ArgumentException("InverseBooleanConverter can only be used with Boolean values.");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new ArgumentException("InverseBooleanConverter can only be used with Boolean values.");

            return !(bool)value;
        }

    }
}
