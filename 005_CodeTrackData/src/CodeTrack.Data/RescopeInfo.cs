/*
 * RangeHelper filters timestamps and intervals against an array of ranges. A null or empty array
 * matches everything, and range ends count as inside. RescopeInfo bundles such ranges with an
 * index, a Store and a title, and notifies listeners when the title changes.
 */
using CodeTrack.Base;
using System;
using System.Linq;

namespace CodeTrack.Data
{
	public static class RangeHelper
	{
		public static bool Contains(this Range[] ranges, DateTime timestamp)
		{
			return ranges == null || ranges.Any() == false || ranges.Any(n => n.Left <= timestamp && n.Right >= timestamp) == true;
		}
		public static bool Contains(this Range[] ranges, DateTime from, DateTime to)
		{
			// Tests for overlap with inclusive ends. A range 09:00–10:00 matches from 10:00 to
			// 11:00, because 10:00 <= 10:00 holds on both sides.
			return ranges == null || ranges.Any() == false || ranges.Any(n => to >= n.Left && from <= n.Right) == true;
		}
	}

	public class RescopeInfo : NotifyingEntity
	{
		public Range[] Ranges { get; set; }
		public int Index { get; set; }

		private string _Title;
		public string Title
		{
			get { return _Title; }
			set
			{
				if (value == _Title) return;
				_Title = value;
				OnPropertyChanged("Title");
			}
		}

		public Store Store { get; set; }

		public override string ToString()
		{
			// Falls back to the type's default text while Title is null.
			return Title ?? base.ToString();
		}
	}
}
