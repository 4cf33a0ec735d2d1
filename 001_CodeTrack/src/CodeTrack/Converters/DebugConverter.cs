/*
 * Returns the bound value unchanged in the forward direction, so the binding sees exactly its
 * source value.
 */
using System;

namespace CodeTrack.Converters
{
    public class DebugConverter : BaseConverter<DebugConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
