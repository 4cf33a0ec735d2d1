/*
 * Gives true for any non-null value, including empty strings or zero, and false only for null.
 */
using System;

namespace CodeTrack.Converters
{
    public class IsNotNullConverter : BaseConverter<IsNotNullConverter>
    {
        public IsNotNullConverter()
            : base() { }

        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }
    }
}
