/*
 * Multi-binding converter that takes a sequence of sampling tree methods and a timing mode, and
 * returns the tree ordered by that mode through SamplingTree.Order, or null when no mode is bound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CodeTrack.Converters;

namespace CodeTrack.Controls.SamplingTree {
    public class OrderSamplingTreeConverter : BaseConverter<OrderSamplingTreeConverter> {
        public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            var samplingTree = values[0] as IEnumerable<Data.SamplingTreeMethod>;
            var timingMode = values[1] as Data.TimingModes?;

            if (timingMode == null)
                return null;

            return SamplingTree.Order(samplingTree, timingMode.Value);
        }
    }
}
