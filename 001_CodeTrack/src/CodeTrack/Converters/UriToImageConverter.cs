/*
 * Builds an Image control from an absolute URI string, optionally sized by a "width,height"
 * parameter; a non-string value or any exception gives null.
 */
using System;
using System.Windows.Controls;

namespace CodeTrack.Converters
{
    public class UriToImageConverter : BaseConverter<UriToImageConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (!(value is string uri))
                {
                    return null;
                }
                // A value of -1 marks an unset size, and the size is applied only when both
                // numbers parse: "16,16" gives a 16x16 image, "16" keeps the natural size, and
                // "a,b" throws and returns null.
                int w = -1, h = -1;
                if (parameter is string strParams)
                {
                    var parts = strParams.Split(new[] { ',' });
                    if (parts.Length == 2)
                    {
                        w = int.Parse(parts[0]);
                        h = int.Parse(parts[1]);
                    }
                }
                if (w > -1 && h > -1)
                {
                    return new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri)), Width = w, Height = h };
                }
                else
                {
                    return new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri)) };
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
