/*
 * A filtered tree member under a Type, with a title and a tracking setter.
 */
using System;

namespace CodeTrack.Domain.AssemblyInfo
{
	public interface IMethodOrProperty : IFilteredItem {
		
		Type Type { get; set; }

		string Title { get;}

		void SetIsTrackedLite(bool? value);
	}
}
