/*
 * A method is a leaf of the tree, identified by its metadata token. Setting IsTracked cascades:
 * the owning Type recomputes its state, and then the whole AssemblyCollection is rescanned.
 * SetIsTrackedLite changes only this method, for bulk updates. Getters and setters are recognised
 * by the special-name flag together with the get_ or set_ prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CodeTrack.Base;

namespace CodeTrack.Domain.AssemblyInfo
{
	[DataContract(IsReference = true)]
	[Serializable]
	public class Method : NotifyingEntity, IMethodOrProperty
	{
		public Method()
		{
		}

		public Method(MethodBase method, Type type)
			: this()
		{
			Name = method.Name;
			Token = (uint)method.MetadataToken;
			Type = type;
			IsGetter = method.IsSpecialName && Name.StartsWith("get_");
			IsSetter = method.IsSpecialName && Name.StartsWith("set_");
			// Uses short parameter type names only; for example, Add(int x, string y) becomes
			// "Add(Int32, String)".
			Signature = Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";
			_PassesFilter = true;
		}

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Signature { get; set; }

		[DataMember]
		public uint Token { get; set; }

		[DataMember]
		public Type Type { get; set; }

		[DataMember]
		public bool IsGetter { get; set; }

		[DataMember]
		public bool IsSetter { get; set; }

		public string Title { get { return Signature ?? Name; } }

		public IFilteredItem Parent { get { return Type; } }

		public IEnumerable<IFilteredItem> Children { get { return Enumerable.Empty<IFilteredItem>(); } }

		private bool _PassesFilter;
		public bool PassesFilter { get { return _PassesFilter; } set { if (_PassesFilter == value) return; _PassesFilter = value; OnPropertyChanged("PassesFilter"); } }

		private bool _IsTracked;

		/// <summary>
		/// The cascade reads Type.Namespace.Assembly, so that chain must be set whenever Type is
		/// set; a null AssemblyCollection only skips the rescan.
		/// </summary>
		[DataMember]
		public bool IsTracked { get { return _IsTracked; } set { if (_IsTracked == value) return; _IsTracked = value; OnPropertyChanged("IsTracked"); if (Type == null) return; Type.UpdateIsTracked(); Type.Namespace.Assembly.AssemblyCollection?.RescanTracking(); } }

		public void SetIsTrackedLite(bool? value)
		{
			// A null value, an unchanged value or a method hidden by the filter is left as it is;
			// no cascade follows.
			if (value == null || _IsTracked == value || !PassesFilter) return;
			_IsTracked = value.Value;
			OnPropertyChanged("IsTracked");
		}
	}
}
