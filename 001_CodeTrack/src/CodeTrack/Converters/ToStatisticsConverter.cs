/*
 * Wraps a sequence of long values in a StatisticsContent for display; anything that is not an
 * IEnumerable<long> gives null.
 */
using CodeTrack.Controls.Statistics;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Interface.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    public class ToStatisticsConverter : BaseConverter<ToStatisticsConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            var items = value as IEnumerable<long>;
            if (items == null) { return null; }

            return new StatisticsContent(items);
        }

    }
}
