/*
 * Builds a context menu for a tree item, with a Mark submenu of colour swatches and an Unmark
 * entry. values[0] is the item passed as the command parameter, and values[1] is the InfoTree that
 * every MarkCommand acts on.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using CodeTrack.Controls.InfoTree.Commands;
using CodeTrack.Converters;
using CodeTrack.Data;
using System;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class TreeItemContextMenuConverter : BaseConverter<TreeItemContextMenuConverter>
	{
		override public object OnConvert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var menu = new ContextMenu();
			var tree = values[1] as InfoTree;

			var mnuMark = new MenuItem() { Header = "Mark..." };
			// Offers each CallColors value except Partial, Diff, zero and any value with a
			// UserIndex bit set. Each becomes an 8-pixel-high swatch filled with its colour from
			// Call.ColorValues.
			mnuMark.ItemsSource = Enum.GetValues(typeof(CallColors)).OfType<CallColors>().Where(n => n != CallColors.Partial && n != CallColors.Diff &&  n != (CallColors)0 && (n & CallColors.UserIndex) == (CallColors)0)
				.Select(vag => new MenuItem()
				{
					Command = new MarkCommand(tree, vag),
					CommandParameter = values[0],
					Height = 8,
					Margin = new System.Windows.Thickness(0, 2, 0, 2),
					Background = new SolidColorBrush(Call.ColorValues[vag])
				}).ToArray();
			// The Unmark entry passes colour 0 as the mark.
			var mnuUnmark = new MenuItem() { Header = "Unmark...", Command = new MarkCommand(tree, 0), CommandParameter = values[0] };
			menu.ItemsSource = new MenuItem[] { mnuMark, mnuUnmark };

			return menu;
		}
	}
}
