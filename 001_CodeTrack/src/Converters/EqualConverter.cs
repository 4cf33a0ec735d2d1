using System;
using System.Globalization;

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
            return parameter;
        }
    }
}
