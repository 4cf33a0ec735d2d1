/*
 * Shows the wait box only while a Store is bound but its module array is not yet. A missing store
 * or a present InfoTreeModule array both collapse the box, and a modules value of any other type
 * counts as absent.
 */
using System;
using System.Windows;
using CodeTrack.Converters;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class WaitBoxVisibilityConverter : BaseConverter<WaitBoxVisibilityConverter>
	{
		public override object OnConvert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var store = values[0] as Store;
			var modules = values[1] as InfoTreeModule[];

			if (store == null)
			{
				return Visibility.Collapsed;
			}

			if (modules != null)
			{
				return Visibility.Collapsed;
			}

			return Visibility.Visible;
		}
	}
}
