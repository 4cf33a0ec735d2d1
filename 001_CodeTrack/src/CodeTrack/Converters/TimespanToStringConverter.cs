/*
 * Formats a duration as readable text with ToHuman. Accepts a TimeSpan, or a double taken as
 * milliseconds; anything else, or any failure, gives an empty string.
 */
using CodeTrack.Common.Communication;
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    public class TimespanToStringConverter : BaseConverter<TimespanToStringConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                bool isSpan = value is TimeSpan;
                if (!isSpan && !(value is double)) { return string.Empty; }
                // One millisecond is 10,000 ticks, so 1.5 becomes 15,000 ticks, a span of 1.5 ms.
                var span = isSpan ? (TimeSpan)value : new TimeSpan((long)((double)value * 10000));
                return span.ToHuman();
            } catch (Exception) {
                return "";
            }
        }
    }
}
