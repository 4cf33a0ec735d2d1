/*
 * Negates a bool in both directions, so a two-way binding round-trips; a null or non-bool value
 * makes the cast throw.
 */
using System;
using System.Globalization;

namespace CodeTrack.Converters
{
    public class InvertBooleanConverter : BaseConverter<InvertBooleanConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        protected override object OnConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
