/*
 * A node in the assembly picker tree, with parent and child links, filtered children, a
 * filter-match flag, a selection state, a display title and a full name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CodeTrack.Common
{
	public interface IApItem
	{
		AssemblyPickerModel Model { get; }

		IEnumerable<IApItem> Children { get; }
		IEnumerable<IApItem> FilteredItems { get; }

		bool MatchesFilter { get; set; }

		string Title { get; }
		bool IsSelected { get; set; }
		IApItem Parent { get; set;}


		string FullName { get; }
	}
}
