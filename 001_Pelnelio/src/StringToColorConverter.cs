/*
 * Turns a bound value's text into a Color: null or empty gives Color.Default, exactly "Accent"
 * gives the platform accent, and anything else is parsed as hex.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Pelnelio
{
    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value?.ToString() ?? "";
            switch (s)
            {
                case "":
                    return Color.Default;
                case "Accent":
                    return Color.Accent;
                default:
                    // Only non-null values reach here, so value.ToString() cannot throw.
                    return Color.FromHex(value.ToString());
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
