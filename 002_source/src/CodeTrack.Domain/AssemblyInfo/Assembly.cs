/*
 * Builds the root node of a filterable assembly tree from a reflected assembly. Its types are
 * grouped by namespace, and each group becomes a Namespace child that builds its own Type
 * children. Parent is null, so the assembly is the top of the tree. IsTracked is a three-state
 * value that AssemblyCollection.RescanTracking recomputes from the namespaces.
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
	public class Assembly : NotifyingEntity, IFilteredItem
	{
		public Assembly()
		{
			Namespaces = new List<Namespace>();
		}

		public Assembly(System.Reflection.Assembly assembly)
			: this()
		{
			Name = assembly.GetName().Name;
			FullName = assembly.FullName;
			Location = assembly.Location;
			System.Type[] types;
			try
			{
				// GetTypes throws ReflectionTypeLoadException if any type fails to load; that
				// exception's Types array holds null for each failed type, so only the loaded
				// types are kept.
				types = assembly.GetTypes();
			}
			catch (System.Reflection.ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray();
			}
			// Types with no namespace fall into the empty-string group, which sorts first; for
			// example, "" comes before "System".
			Namespaces = types.GroupBy(t => t.Namespace ?? string.Empty).OrderBy(g => g.Key)
				.Select(g => new Namespace(g.Key, g, this)).ToList();
			_PassesFilter = true;
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string FullName { get; set; }

		[DataMember]
		public string Location { get; set; }

		[DataMember]
		public List<Namespace> Namespaces { get; set; }

		[DataMember]
		public AssemblyCollection AssemblyCollection { get; set; }

		public string Title { get { return Name; } }

		public IFilteredItem Parent { get { return null; } }

		public IEnumerable<IFilteredItem> Children { get { return Namespaces; } }

		private bool _PassesFilter;
		public bool PassesFilter { get { return _PassesFilter; } set { if (_PassesFilter == value) return; _PassesFilter = value; OnPropertyChanged("PassesFilter"); } }

		/// <summary>
		/// Starts untracked; null means only part of the assembly is tracked.
		/// </summary>
		private bool? _IsTracked = false;
		public bool? IsTracked { get { return _IsTracked; } set { if (_IsTracked == value) return; _IsTracked = value; OnPropertyChanged("IsTracked"); } }
	}
}
