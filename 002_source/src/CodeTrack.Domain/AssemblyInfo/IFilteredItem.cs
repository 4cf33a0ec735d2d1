/*
 * A tree node carrying a filter flag, a parent and child items.
 */
using System.Collections.Generic;

namespace CodeTrack.Domain.AssemblyInfo
{
	public interface IFilteredItem
	{
		bool PassesFilter { get; set; }
		IFilteredItem Parent { get;}
		IEnumerable<IFilteredItem> Children { get; }
	}
}
