/*
 * A namespace node sits between an Assembly and its Types. The constructor keeps the
 * back-reference to the assembly and builds one Type per reflected type, sorted by type name. Its
 * tracked state is never derived here; AssemblyCollection.RescanTracking assigns it from the
 * types.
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
	public class Namespace : NotifyingEntity, IFilteredItem
	{
		public Namespace()
		{
			Types = new List<Type>();
		}

		public Namespace(string name, IEnumerable<System.Type> types, Assembly assembly)
			: this()
		{
			Name = name;
			Assembly = assembly;
			_PassesFilter = true;
			Types = types.OrderBy(t => t.Name).Select(t => new Type(t, this)).ToList();
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public Assembly Assembly { get; set; }

		[DataMember]
		public List<Type> Types { get; set; }

		public string Title { get { return Name; } }

		public IFilteredItem Parent { get { return Assembly; } }

		public IEnumerable<IFilteredItem> Children { get { return Types; } }

		private bool _PassesFilter;
		public bool PassesFilter { get { return _PassesFilter; } set { if (_PassesFilter == value) return; _PassesFilter = value; OnPropertyChanged("PassesFilter"); } }

		/// <summary>
		/// false means untracked, true means every counted type is tracked, and null means mixed,
		/// as AssemblyCollection.Combine yields.
		/// </summary>
		private bool? _IsTracked = false;
		public bool? IsTracked { get { return _IsTracked; } set { if (_IsTracked == value) return; _IsTracked = value; OnPropertyChanged("IsTracked"); } }
	}
}
