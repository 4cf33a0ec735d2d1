/*
 * Maps a bool to one of two brushes set on the converter, typically from XAML. Binding is one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CodeTrack.Converters {
    public class TabHeaderColorConverter : System.Windows.Data.IValueConverter {
        public System.Windows.Media.Brush SelectedColor { get; set; }
        public System.Windows.Media.Brush DeselectedColor { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // True gives SelectedColor and false gives DeselectedColor; a non-bool value makes the
            // cast throw.
            if (!(bool)value) {
                return DeselectedColor;
            }
            return SelectedColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
