/*
 * Sizes one trace engine stats panel from how many engines are shown, choosing the dimension by
 * the parameter string. Unset or unexpected values and unknown parameters give 0.
 */
using CodeTrack.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CodeTrack.Converters {
    public class TraceEngineStatsSizeConverter : BaseConverter<TraceEngineStatsSizeConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == DependencyProperty.UnsetValue) { return 0; }
            string property = (string)parameter;
            IEnumerable<TraceEngineStats> items = value as IEnumerable<TraceEngineStats>;
            if (items == null) { return 0; }
            var count = items.Count();
            // Fewer than two items get the full width of 590, otherwise 300; up to two items get a
            // height of 300, more get 150, so three items give a 300 by 150 panel.
            if (property == "Width") {
                if (count < 2) {
                    return 590;
                }
                return 300;
            } else if (property == "Height") {
                if (count <= 2) {
                    return 300;
                } else {
                    return 150;
                }
            }
            return 0;
        }
    }
}
