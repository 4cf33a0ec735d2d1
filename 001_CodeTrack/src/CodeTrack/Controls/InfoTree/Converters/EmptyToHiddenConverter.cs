/*
 * Maps a bound list to Hidden when it is null, is not an IList, or has no elements, and to Visible
 * otherwise. Hidden still keeps the element's layout space.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using CodeTrack.Converters;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class EmptyToHiddenConverter : BaseConverter<EmptyToHiddenConverter>
	{
		protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var list = value as IList;
			return list == null || list.Count == 0 ? Visibility.Hidden : Visibility.Visible;
		}
	}
}
