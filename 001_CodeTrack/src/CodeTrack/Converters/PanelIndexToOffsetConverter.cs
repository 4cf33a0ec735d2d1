/*
 * Shifts a panel relative to a centre index. The result is -(offset - center) * unitSize; offset
 * 3, parameter "1" and unit size 100 give -200. An unset first value gives 0, and the parameter
 * must be an integer string.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    public class PanelIndexToOffsetConverter : BaseConverter<PanelIndexToOffsetConverter> {

        public PanelIndexToOffsetConverter() : base() { }

        public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values[0] == DependencyProperty.UnsetValue) { return 0; }
            var offset = (double)values[0];
            var unitSize = (double)values[1];
            var center = int.Parse((string)parameter);
            return -(offset - center) * unitSize;
        }
    }
}
