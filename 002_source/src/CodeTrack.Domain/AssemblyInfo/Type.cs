/*
 * Represents one reflected type inside a Namespace, holding its plain methods, properties built
 * from getter/setter pairs, and a combined list that serves as its tree children. IsTracked is
 * tri-state: setting it pushes the value to every member and asks the owning assembly collection
 * to rescan, SetIsTrackedLite cascades without a rescan, and UpdateIsTracked recomputes the flag
 * from the members. _SettingIsTracked blocks re-entry while a change is in progress.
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
	[KnownType(typeof(Method))]
	[KnownType(typeof(Property))]
	[Serializable]
	public class Type : NotifyingEntity, IFilteredItem
	{
		#region Constructors and Factories

		/// <summary>
		/// Leaves Name, Namespace, AllMethods and MethodsAndProperties unset and starts with empty
		/// method and property lists, untracked.
		/// </summary>
		public Type()
		{
			Methods = new List<Method>();
			Properties = new List<Property>();
			_IsTracked = false;
		}

		/// <summary>
		/// DeclaredOnly excludes inherited members, so only methods and constructors this type
		/// declares become Method entries, including static and non-public ones.
		/// </summary>
		public Type(System.Type n,Namespace serNamespace)
			: this()
		{
			Name = n.Name;
			Token = (uint)n.MetadataToken;
			Namespace = serNamespace;
			AllMethods = n.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Select(t => new Method(t, this)).ToList();
			AllMethods.AddRange(n.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Select(t => new Method(t, this)).ToList());
			_PassesFilter = true;
			_IsTracked = false;
			var props = AllMethods.Where(m => m.IsGetter || m.IsSetter).ToList();
			Methods = new List<Method>(AllMethods.Where(m=>!(m.IsGetter||m.IsSetter)).ToList());
			// Accessors are grouped by their name minus its first four characters, so "get_Count"
			// and "set_Count" both give "Count" and form one Property. A missing getter or setter
			// is passed as null.
			Properties = new List<Property>(props.GroupBy(m => m.Name.Substring(4)).Select(m => new Property(m.FirstOrDefault(p => p.IsGetter), m.FirstOrDefault(p => p.IsSetter))));
			var all = new List<IMethodOrProperty>(Methods);
			all.AddRange(Properties);
			MethodsAndProperties = new List<IMethodOrProperty>(all);
			// Title returns Name, so this throws when the reflected type has no name.
			if (null == Title)
			{
				throw new Exception("Title cannot be null");
			}
		}

		#endregion Constructors and Factories


		#region Public Properties

		[DataMember]
		public Namespace Namespace { get; set; }

		[DataMember]
		public uint Token { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public List<Method> Methods { get; set; }
		#endregion Public Properties

		public IFilteredItem Parent
		{
			get { return Namespace; }
		}

		public IEnumerable<IFilteredItem> Children { get { return MethodsAndProperties; } }

		private bool _PassesFilter;
		public bool PassesFilter { get { return _PassesFilter; } set { if (_PassesFilter == value) return; _PassesFilter = value; OnPropertyChanged("PassesFilter"); } }

		[DataMember]
		public List<Method> AllMethods { get; private set; }

		private List<Property> _Properties;

		[DataMember]
		public List<Property> Properties { get { return _Properties; } set { if (_Properties == value) return; _Properties = value; OnPropertyChanged("Properties"); } }

		private List<IMethodOrProperty> _MethodsAndProperties;

		[DataMember]
		public List<IMethodOrProperty> MethodsAndProperties { get { return _MethodsAndProperties; } set { if (_MethodsAndProperties == value) return; _MethodsAndProperties = value; OnPropertyChanged("MethodsAndProperties"); } }

		public string Title
		{
			get { return Name; }
		}

		private bool? _IsTracked;

		/// <summary>
		/// A null value toggles the current state, so true becomes false. Setting it cascades to
		/// each member, then rescans the whole assembly collection.
		/// </summary>
		public bool? IsTracked { get { return _IsTracked; } set { if (_IsTracked == value || _SettingIsTracked) return; _SettingIsTracked = true; _IsTracked = value ?? !_IsTracked.Value; foreach (var n in MethodsAndProperties) { n.SetIsTrackedLite(_IsTracked.Value); } Namespace.Assembly.AssemblyCollection.RescanTracking(); OnPropertyChanged("IsTracked"); _SettingIsTracked = false; } }

		private bool _SettingIsTracked;
		/// <summary>
		/// Skips null values and items that fail the filter, and cascades to members without
		/// triggering a collection rescan.
		/// </summary>
		internal void SetIsTrackedLite(bool? value)
		{
			if (_IsTracked == value) return;
			if (value == null) return;
			if(!PassesFilter)
				return;
			_SettingIsTracked = true;
			_IsTracked = value; foreach (var n in MethodsAndProperties) { n.SetIsTrackedLite(_IsTracked.Value); }
			OnPropertyChanged("IsTracked");
			_SettingIsTracked = false;
		}

		public void UpdateIsTracked()
		{
			if (_SettingIsTracked)
				return;
			_SettingIsTracked = true;
			// Union merges the plain methods with the property accessors, removing duplicates. All
			// returns true for an empty set, so a type with no methods counts as tracked, and a
			// mix of tracked and untracked members gives null.
			if (MethodsAndProperties != null && Methods.Union(Properties.SelectMany(n => n.Methods)).All(n => n.IsTracked))
			{
				_IsTracked = true;
			}
			else if (MethodsAndProperties != null && Methods.Union(Properties.SelectMany(n => n.Methods)).All(n => !n.IsTracked))
			{
				_IsTracked = false;
			}
			else
			{
				_IsTracked = null;
			}
			OnPropertyChanged("IsTracked");
			_SettingIsTracked = false;
		}
	}
}
