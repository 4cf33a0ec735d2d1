/*
 * Formats a byte count as text with a unit and two decimals. A null or unset value gives an empty
 * string, and text that does not parse as a decimal is returned as it is.
 */
using System;
using System.Windows;

namespace CodeTrack.Converters
{
    public class HumanDisksizeConverter : BaseConverter<HumanDisksizeConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return "";
            }
            if(!decimal.TryParse(value.ToString(), out var disksize))
            {
                return value.ToString();
            }
            // Thresholds and divisors differ: 2,000,000 passes the 1,024,000 test and is divided
            // by 1,048,576, giving "1.91 mb", while 1,048,576,001 gives "1.00 Gb".
            if(disksize> 1048576000m)
            {
                return string.Format("{0:N2} Gb", disksize/1048576000m);
            }
            if (disksize > 1024000m)
            {
                return string.Format("{0:N2} mb", disksize / 1048576m);
            }
            if (disksize > 1024m)
            {
                return string.Format("{0:N2} kB", disksize / 1024m);
            }
            // Counts up to 1024 print without formatting, e.g. "512 b".
            return string.Format("{0} b", disksize);
        }
    }
}
