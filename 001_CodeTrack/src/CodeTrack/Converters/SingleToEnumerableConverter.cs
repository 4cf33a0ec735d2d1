/*
 * Wraps a single value in a one-element array of the value's runtime type, so a string becomes a
 * string array holding it; null stays null.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    class SingleToEnumerableConverter : BaseConverter<SingleToEnumerableConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == null) { return null; }
            var type = value.GetType();
            var result = Array.CreateInstance(type, 1);
            result.SetValue(value, 0);
            return result;
        }
    }
}
