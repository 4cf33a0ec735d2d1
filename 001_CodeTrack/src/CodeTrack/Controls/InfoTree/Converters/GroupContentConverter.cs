/*
 * Sorts a bound item collection for display and returns at most its first 100 items. The four
 * bound values are the items, a sort key, a ListSortDirection and a TimingModes value. The key and
 * the mode together pick the property name that InfoTreeExtended.CustomSorter compares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CodeTrack.Converters;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.InfoTree.Converters
{
	public class GroupContentConverter : BaseConverter<GroupContentConverter>
	{
		public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Returns null while the timing mode binding has no value yet, before the unboxing
			// below could throw.
			if (values[3] == DependencyProperty.UnsetValue)
			{
				return null;
			}

			var enumerable = values[0] as IEnumerable;
			string sortField = values[1] as string;
			// Unboxing throws unless values[2] really is a ListSortDirection.
			var sortDirection = (ListSortDirection) values[2];
			TimingModes mode = (TimingModes)values[3];

			// This default is kept for null or unknown keys, and also when a duration key meets a
			// mode outside the three listed.
			var fieldName = "FilterText";
			switch (sortField)
			{
				case "NAME":
					fieldName = "FilterText";
					break;
				case "DURATION":
					// The mode picks the variant: DURATION with Exclusive sorts by OuterDuration,
					// and with Cycles by Cycles.
					switch (mode)
					{
						case TimingModes.Inclusive:
							fieldName = "InnerDuration";
							break;
						case TimingModes.Exclusive:
							fieldName = "OuterDuration";
							break;
						case TimingModes.Cycles:
							fieldName = "Cycles";
							break;
					}
					break;
				case "OWNDURATION":
					switch (mode)
					{
						case TimingModes.Inclusive:
							fieldName = "OwnInnerDuration";
							break;
						case TimingModes.Exclusive:
							fieldName = "OwnOuterDuration";
							break;
						case TimingModes.Cycles:
							fieldName = "OwnCycles";
							break;
					}
					break;
				case "OWNPERCENTAGE":
					switch (mode)
					{
						case TimingModes.Inclusive:
							fieldName = "OwnInnerDurationPercentage";
							break;
						case TimingModes.Exclusive:
							fieldName = "OwnOuterDurationPercentage";
							break;
						case TimingModes.Cycles:
							fieldName = "OwnCyclesPercentage";
							break;
					}
					break;
				case "AVERAGEDURATION":
					switch (mode)
					{
						case TimingModes.Inclusive:
							fieldName = "AverageInnerDuration";
							break;
						case TimingModes.Exclusive:
							fieldName = "AverageOuterDuration";
							break;
						case TimingModes.Cycles:
							fieldName = "AverageCycles";
							break;
					}
					break;
				case "COUNT":
					fieldName = "Count";
					break;
			}

			var sorter = new InfoTreeExtended.CustomSorter(fieldName, sortDirection);
			if (sorter == null || enumerable == null)
			{
				// When values[0] is not an IEnumerable, it is passed through unchanged.
				return values[0];
			}

			// Cast throws if any element is not an InfoTreeItem. Take(100) caps the result, so a
			// 250-item group shows only its first 100 items in sort order.
			return enumerable.Cast<InfoTreeItem>().OrderBy(n => n, sorter).Take(100).ToList();
		}
	}
}
