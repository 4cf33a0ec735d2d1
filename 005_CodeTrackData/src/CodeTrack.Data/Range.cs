/*
 * Range is a time interval whose ends are always stored in order. Equality between ranges ignores
 * IsSelected. RangeEqualityComparer offers a second notion of equality that also compares
 * IsSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeTrack.Data
{
	public class Range
	{
		public DateTime Left { get; private set; }
		public DateTime Right { get; private set; }

		public bool IsSelected;

		/// <summary>
		/// Only Left and Right take part in equality; two ranges that differ only in IsSelected are
		/// equal here.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;

			return ((Range)obj).Left == Left && ((Range)obj).Right == Right;
		}

		/// <summary>
		/// Hashes Left alone, which stays consistent with Equals because equal ranges share the
		/// same Left.
		/// </summary>
		public override int GetHashCode()
		{
			return Left.GetHashCode();
		}

		/// <summary>
		/// Set once by the static constructor to span DateTime.MinValue to DateTime.MaxValue.
		/// </summary>
		public static Range Zero;

		public Range(DateTime left, DateTime right)
		{
			Set(left, right);
		}

		/// <summary>
		/// Orders the ends by ticks, so Set(10:00, 09:00) stores Left 09:00 and Right 10:00.
		/// Rebuilding each DateTime from ticks gives both ends DateTimeKind.Unspecified.
		/// </summary>
		public void Set(DateTime left, DateTime right)
		{
			Left = new DateTime(Math.Min(left.Ticks, right.Ticks));
			Right = new DateTime(Math.Max(left.Ticks, right.Ticks));
		}

		static Range()
		{
			Zero = new Range(DateTime.MinValue, DateTime.MaxValue);
		}

		public Range Copy()
		{
			return new Range(Left, Right) { IsSelected = this.IsSelected };
		}
	}

	/// <summary>
	/// Unlike Range.Equals, this comparer also requires equal IsSelected.
	/// </summary>
	public class RangeEqualityComparer : IEqualityComparer<Range>
	{
		public bool Equals(Range x, Range y)
		{
			if (object.ReferenceEquals(x, y))
				return true;

			if (x == null || y == null)
				return false;

			return x.Left == y.Left && x.Right == y.Right && x.IsSelected == y.IsSelected;
		}

		public int GetHashCode(Range range)
		{
			if (range == null)
				return 0;

			// The casts keep only the low 32 bits of each tick count before the XOR.
			return ((int)range.Left.Ticks) ^ ((int)range.Right.Ticks) ^ (range.IsSelected?1:0);
		}
	}
}
