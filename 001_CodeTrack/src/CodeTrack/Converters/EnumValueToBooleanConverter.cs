/*
 * Links an enum property to a bool by comparing texts. Forward gives true when the parameter names
 * the current value, ignoring case; back writes the parameter's enum value when set to true.
 */
using System;
using System.Windows.Data;

namespace CodeTrack.Converters
{
    public class EnumValueToBooleanConverter : BaseConverter<EnumValueToBooleanConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null)
            {
                // Without a parameter, only a null value counts as a match.
                return value == null;
            }

            return parameter.ToString().Equals(value.ToString(), StringComparison.InvariantCultureIgnoreCase);
        }



        protected override object OnConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)value)
            {
                return Enum.Parse(targetType, parameter.ToString());
            }
            // A false value leaves the source untouched.
            return Binding.DoNothing;
        }
    }
}
