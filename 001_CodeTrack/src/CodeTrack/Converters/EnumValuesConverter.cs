using System;
using System.Linq;

namespace CodeTrack.Converters
{
    /// <summary>
    /// Lists the values of the enum type given as the converter parameter.
    /// </summary>
    public class EnumValuesConverter : BaseConverter<EnumValuesConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must be an enum Type; any other value throws, either at this cast or
            // in GetValues.
            var type = (System.Type)parameter;
            // each value once: an enum may name a value twice
            return Enum.GetValues(type).Cast<object>().Distinct().ToArray();
        }
    }
}
