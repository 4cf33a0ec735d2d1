/*
 * Copies the multi-binding's values into a new array, so the target receives all bound values
 * together.
 */
using System.Linq;
using System.Windows;

namespace CodeTrack.Converters {
    public class MultiToArrayConverter : BaseConverter<MultiToArrayConverter> {
        public override object OnConvert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return values.ToArray();
        }
    }
}
