/*
 * Computes a left margin from the horizontal screen offset between a list view item and its list
 * view. The margin is positive when the parameter is "PADDING" and negated otherwise, so content
 * can be indented or pulled back to the list view's left edge.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Converters;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class LviMarginConverter : BaseConverter<LviMarginConverter>
	{
		public override object OnConvert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var lvi = values[0] as ListViewItem;
			if (lvi == null)
			{
				// A missing item or list view gives a zero margin.
				return new Thickness(0);
			}

			var listView = values[1] as ListView;
			if (listView == null)
			{
				return new Thickness(0);
			}
			var positionOfListView = listView.PointToScreen(new Point(0, 0));
			var positionOfContentPresenter = lvi.PointToScreen(new Point(0, 0));
			var relative = lvi.TranslatePoint(new Point(0, 0), listView);
			// A list view at screen x 100 and an item at x 140 give 40, so PADDING yields a left
			// margin of 40 and any other parameter yields -40.
			var margin = positionOfContentPresenter.X - positionOfListView.X;
			if ((string) parameter == "PADDING")
			{
				return new Thickness(margin, 0, 0, 0);
			}

			return new Thickness(-margin, 0, 0, 0);
		}
	}
}
