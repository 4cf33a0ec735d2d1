/*
 * Returns the default collection view for the bound collection, which WPF shares among all
 * bindings to that collection, so sorting or filtering it affects each of them.
 */
using System.Windows.Data;

namespace CodeTrack.Converters
{
    public class GetDefaultViewConverter : BaseConverter<GetDefaultViewConverter>
    {
        protected override object OnConvert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return CollectionViewSource.GetDefaultView(value);
        }
    }
}
