/*
 * Combines the bound values with logical AND, ignoring any value that is not a bool, so an empty
 * array or one with no bools gives true.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CodeTrack.Converters
{
    public class BooleanAndConverter : BaseConverter<BooleanAndConverter>
    {
        public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var isOk = true;
            foreach (var arg in values.OfType<bool>())
            {
                isOk &= arg;
            }

            return isOk;
        }
    }
}
