/*
 * One type node of the assembly picker, holding its methods, fields and nested types. It is built
 * from reflection or from Mono.Cecil and recurses into nested types. Parent links are set
 * afterwards by InitParent, and FullName is formed from them. Selecting a type first goes through
 * the model's ValidateSelection, and each change raises PropertyChanged. UpdateFilter uppercases
 * titles before comparing, so the filter must already be uppercase to match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CodeTrack.Base;
using Mono.Cecil;
using Newtonsoft.Json;

namespace CodeTrack.Common
{
	[DataContract(IsReference = true), DebuggerDisplay("Type {Title}")]
	public class ApType : NotifyingEntity, IApItem
	{
		/// <summary>
		/// DeclaredOnly leaves inherited members out, so each member appears only under the type
		/// that declares it. Static, instance, public and non-public members are all included.
		/// </summary>
		const BindingFlags All = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		[DataMember] [JsonIgnore] public AssemblyPickerModel Model { get; set; }
		[DataMember] public string Name { get; set; }
		[DataMember] public string Title { get; set; }
		[DataMember] public ApMethod[] Methods { get; set; }
		[DataMember] public ApField[] Fields { get; set; }
		[DataMember] public ApType[] NestedTypes { get; set; }

		[JsonIgnore] public IApItem Parent { get; set; }
		[JsonIgnore] public bool MatchesFilter { get; set; }
		[JsonIgnore] public IEnumerable<IApItem> SubItems => Methods.Cast<IApItem>().Concat(Fields);
		[JsonIgnore] public IEnumerable<IApItem> Children => NestedTypes.Cast<IApItem>().Concat(SubItems);
		[JsonIgnore] public IEnumerable<IApItem> FilteredItems => Children.Where(n => n.MatchesFilter);
		/// <summary>
		/// Example: type Inner nested in Outer in namespace A gives A.Outer.Inner. In the global
		/// namespace, or before InitParent has run, the result is just Name.
		/// </summary>
		[JsonIgnore] public string FullName => string.IsNullOrEmpty(Parent?.FullName) ? Name : Parent.FullName + "." + Name;

		bool _IsSelected;

		[JsonIgnore]
		public bool IsSelected
		{
			get { return _IsSelected; }
			set {
				// Setting the current value again raises no PropertyChanged.
				if (value == _IsSelected) return;
				if (value) {
					// Only selecting is passed to the model for checking; clearing the selection
					// is stored directly.
					Model.ValidateSelection(this, this);
				}
				_IsSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		public ApType(System.Type type, AssemblyPickerModel model, bool showMethods, bool showFields)
		{
			Model = model;
			Name = type.Name;
			Title = type.GetTypeName();
			// When showMethods is off, the array is empty rather than null, so SubItems and
			// Children can still enumerate it.
			Methods = showMethods ? type.GetMethods(All).Select(n => new ApMethod(n, model, this)).ToArray() : new ApMethod[0];
			Fields = showFields ? type.GetFields(All).Select(n => new ApField(n, model, this)).ToArray() : new ApField[0];
			// Nested types are built whatever the show flags are.
			NestedTypes = type.GetNestedTypes(All).Select(n => new ApType(n, model, showMethods, showFields)).ToArray();
		}

		public ApType(TypeDefinition type, AssemblyPickerModel model, bool showMethods, bool showFields)
		{
			Model = model;
			Name = type.Name;
			Title = type.GetTypeName();
			Methods = showMethods ? type.Methods.Select(n => new ApMethod(n, model, this)).ToArray() : new ApMethod[0];
			Fields = showFields ? type.Fields.Select(n => new ApField(n, model, this)).ToArray() : new ApField[0];
			NestedTypes = type.NestedTypes.Select(n => new ApType(n, model, showMethods, showFields)).ToArray();
		}

		public IEnumerable<ApType> GetTypesRecursive()
		{
			// Direct nested types come first, then each one's descendants. Example: Outer holding
			// A (which holds A1) and B yields A, B, A1.
			return NestedTypes.Concat(NestedTypes.SelectMany(n => n.GetTypesRecursive()));
		}

		internal void InitParent(IApItem parent)
		{
			Parent = parent;
			foreach (var n in NestedTypes) n.InitParent(this);
			foreach (var m in Methods) m.Parent = this;
			foreach (var f in Fields) f.Parent = this;
		}

		internal bool UpdateFilter(string filter)
		{
			// An empty filter, or a type title that matches, makes every method and field of the
			// type visible.
			var nameMatches = filter.Length == 0 || Title.ToUpperInvariant().Contains(filter);
			foreach (var item in SubItems) {
				item.MatchesFilter = nameMatches || item.Title.ToUpperInvariant().Contains(filter);
			}
			var nestedMatch = false;
			// All nested types are visited so that each one sets its own flag, even after a match
			// is found.
			foreach (var n in NestedTypes) {
				nestedMatch |= n.UpdateFilter(filter);
			}
			// SubItems.Any reads the flags set just above.
			MatchesFilter = nameMatches || nestedMatch || SubItems.Any(n => n.MatchesFilter);
			return MatchesFilter;
		}
	}
}
