/*
 * Tests the bound value for equality with the parameter; back, a true value writes the parameter
 * to the source and anything else leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CodeTrack.Converters
{
    public class EqualConverter : BaseConverter<EqualConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        protected override object OnConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The static Equals accepts a null value, and a boxed true compares equal to true.
            return Equals(value, true) ? parameter : Binding.DoNothing;
        }
    }
}
