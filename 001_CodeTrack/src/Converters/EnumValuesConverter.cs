using System;

namespace CodeTrack.Converters
{
    public class EnumValuesConverter : BaseConverter<EnumValuesConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var type = (System.Type)parameter;
            return Enum.GetValues(type);
        }
    }
}
