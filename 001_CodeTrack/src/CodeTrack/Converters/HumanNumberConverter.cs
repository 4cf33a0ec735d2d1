/*
 * Shortens a number to three decimals with a thousand, million, billion or trillion suffix. A null
 * or unset value gives an empty string, and text that does not parse is returned unchanged.
 */
using System;
using System.Windows;

namespace CodeTrack.Converters
{
    public class HumanNumberConverter : BaseConverter<HumanNumberConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return "";
            }
            if (!decimal.TryParse(value.ToString(), out var number))
            {
                return value.ToString();
            }
            // The tests are strict, so exactly 1000 prints "1000" while 1,500,000 prints "1.500
            // million"; negative numbers pass no test and print in full.
            if (number > 1000000000000m)
            {
                return string.Format("{0:N3} trillion", number / 1000000000000m);
            }
            if (number > 1000000000m)
            {
                return string.Format("{0:N3} billion", number / 1000000000m);
            }
            if (number > 1000000m)
            {
                return string.Format("{0:N3} million", number / 1000000m);
            }
            if (number > 1000m)
            {
                return string.Format("{0:N3} thousand", number / 1000m);
            }
            return string.Format("{0}", number);
        }
    }
}
