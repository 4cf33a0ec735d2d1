/*
 * Shows or hides an element by whether a document pane group has children. The parameter "true"
 * shows it when children exist; any other or missing parameter shows it when the group is empty. A
 * value that is not a pane group is always visible.
 */
using System.Windows;
using Xceed.Wpf.AvalonDock.Layout;

namespace CodeTrack.Converters
{
    public class PanelsToVisibilityConverter : BaseConverter<PanelsToVisibilityConverter>
    {
        protected override object OnConvert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is LayoutDocumentPaneGroup panelGroup))
            {
                return Visibility.Visible;
            }
            bool.TryParse((string)parameter, out var search);
            if (search)
            {
                return panelGroup.ChildrenCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            return panelGroup.ChildrenCount == 0 ? Visibility.Visible : Visibility.Collapsed;

        }
    }
}
