/*
 * Builds a fresh column set for a row presenter that sits indented inside a list view, copying
 * each source column's cell template, binding and header. Each copy is a GridViewColumnWrapper
 * that tracks its source's actual width. The first copy is narrowed by the presenter's horizontal
 * offset from the list view, so later columns stay aligned with the headers.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Converters;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class TreeColumnConverter : BaseConverter<TreeColumnConverter>
	{
		/// <summary>
		/// Reads GridViewColumn's non-public _desiredWidth field through reflection; the field
		/// lookup runs once, in the static constructor.
		/// </summary>
		static readonly Func<GridViewColumn, double> GetDesiredWidth;
		static TreeColumnConverter()
		{
			var fi = typeof(GridViewColumn).GetField("_desiredWidth", BindingFlags.Instance | BindingFlags.NonPublic);
			GetDesiredWidth = n => (double) fi.GetValue(n);
		}
		public override object OnConvert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var originalColumn = values[0] as GridViewColumnCollection;
			var rowPresenter = values[1] as GridViewRowPresenter; 
			var listView= values[2] as ListView;

			if (rowPresenter == null || listView == null || originalColumn == null)
			{
				// Returns null until all three bound values have their expected types.
				return null;
			}

			var positionOfListView = listView.PointToScreen(new Point(0, 0));
			var positionOfContentPresenter = rowPresenter.PointToScreen(new Point(0, 0));

			// A presenter at screen x 160 and a list view at x 100 give 60, so a first column 200
			// wide becomes 140.
			var margin = positionOfContentPresenter.X - positionOfListView.X;
			var gvcc = new GridViewColumnCollection();
			for (var i = 0; i < originalColumn.Count; i++)
			{
				var col = originalColumn[i];
				gvcc.Add(new GridViewColumnWrapper(col, i == 0 ? -margin : 0)
				{
					Width = col.ActualWidth,
					CellTemplate = col.CellTemplate,
					DisplayMemberBinding = col.DisplayMemberBinding,
					Header = col.Header
				});
			}

			foreach (GridViewColumnWrapper g in gvcc)
			{
				// Update applies the width adjustment now, replacing the initial Width copied from
				// ActualWidth, without waiting for a change notification.
				g.Update();
			}

			return gvcc;
		}
	}
}
