/*
 * Groups a property's getter and setter Methods under one node. The tracked state is not stored:
 * it is combined from the methods on each read, and setting it writes through to each method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CodeTrack.Base;

namespace CodeTrack.Domain.AssemblyInfo
{
	[DataContract(IsReference = true)]
	[Serializable]
	public class Property : NotifyingEntity, IMethodOrProperty
	{
		public Property()
		{
			Methods = new List<Method>();
		}

		public Property(Method getter, Method setter)
			: this()
		{
			// A missing accessor is dropped; at least one accessor must be non-null, because
			// Methods[0] is read next.
			Methods = new[] { getter, setter }.Where(m => m != null).ToList();
			// Strips the four-character accessor prefix; for example, get_Count becomes Count.
			Name = Methods[0].Name.Substring(4);
			Type = Methods[0].Type;
			_PassesFilter = true;
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public Type Type { get; set; }

		[DataMember]
		public List<Method> Methods { get; set; }

		public string Title { get { return Name; } }

		public IFilteredItem Parent { get { return Type; } }

		public IEnumerable<IFilteredItem> Children { get { return Methods; } }

		private bool _PassesFilter;
		public bool PassesFilter { get { return _PassesFilter; } set { if (_PassesFilter == value) return; _PassesFilter = value; OnPropertyChanged("PassesFilter"); } }

		/// <summary>
		/// If both accessors are tracked the result is true, if one is tracked it is null, and if
		/// none is tracked it is false. Setting null tracks every accessor, and each method setter
		/// triggers its own rescan.
		/// </summary>
		public bool? IsTracked { get { return AssemblyCollection.Combine(Methods.Select(m => (bool?)m.IsTracked)); } set { foreach (var m in Methods) { m.IsTracked = value ?? true; } OnPropertyChanged("IsTracked"); } }

		/// <summary>
		/// Passes the value to each accessor without cascading, then raises one notification for
		/// the derived state.
		/// </summary>
		public void SetIsTrackedLite(bool? value)
		{
			foreach (var m in Methods) { m.SetIsTrackedLite(value); }
			OnPropertyChanged("IsTracked");
		}
	}
}
