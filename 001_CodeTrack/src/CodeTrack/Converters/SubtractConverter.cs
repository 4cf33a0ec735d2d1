/*
 * Subtracts the parameter, parsed as a double, from a double value; 100 with "20" gives 80.
 * Non-double values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    public class SubtractConverter : BaseConverter<SubtractConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (!(value is double)) { return value; }
            return ((double)value) - double.Parse((string)parameter);
        }
    }
}
