/*
 * Shows an item when the filter text is empty or when its description contains the filter text,
 * and collapses it otherwise. values[0] is the filter and values[1] the description; entries that
 * are not strings count as null.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters
{
    public class FilterTextToVisibilityConverter : BaseConverter<FilterTextToVisibilityConverter>
    {
        public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var filterText = values[0] as string;
            var description = values[1] as string;
            if (string.IsNullOrEmpty(filterText))
            {
                return Visibility.Visible;
            }
            else if (description != null && description.Contains(filterText))
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
    }
}
