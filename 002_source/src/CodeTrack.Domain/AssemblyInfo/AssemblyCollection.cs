using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using CodeTrack.Base;

namespace CodeTrack.Domain.AssemblyInfo
{
	[DataContract(IsReference = true)]
	[Serializable]
	public class AssemblyCollection : NotifyingEntity
	{
		public AssemblyCollection()
		{
			Assemblies = new ObservableCollection<Assembly>();
		}

		private ObservableCollection<Assembly> _Assemblies;

		[DataMember]
		public ObservableCollection<Assembly> Assemblies { get { return _Assemblies; } set { if (_Assemblies == value) return; _Assemblies = value; foreach (var a in value) { a.AssemblyCollection = this; } OnPropertyChanged("Assemblies"); } }

		public void Add(Assembly assembly)
		{
			assembly.AssemblyCollection = this;
			Assemblies.Add(assembly);
		}

		/// <summary>
		/// Recalculates the tracked state of the types, namespaces and assemblies from their methods (a collection read
		/// back from the resolver carries only the methods' states); a type without methods has nothing to trace.
		/// </summary>
		public void RescanTracking()
		{
			foreach (var assembly in Assemblies)
			{
				foreach (var ns in assembly.Namespaces)
				{
					// Types are updated first, because the namespace state is built from theirs.
					ns.Types.ForEach(t => t.UpdateIsTracked());
					// Types with neither methods nor properties are left out, so they cannot pull
					// a namespace into the mixed state.
					ns.IsTracked = Combine(ns.Types.Where(t => t.Methods.Count + t.Properties.Count > 0).Select(t => t.IsTracked));
				}
				assembly.IsTracked = Combine(assembly.Namespaces.Select(n => n.IsTracked));
			}
		}

		internal static bool? Combine(System.Collections.Generic.IEnumerable<bool?> values)
		{
			var distinct = values.Distinct().ToList();
			// Returns the shared value if all agree, false if there are none, and null for a mix,
			// e.g. {true,true} gives true, {} gives false, {true,false} gives null.
			return distinct.Count == 1 ? distinct[0] : (distinct.Count == 0 ? (bool?)false : null);
		}
	}
}
