/*
 * Holds the namespace tree of an assembly, read either through reflection or through Mono.Cecil,
 * along with settings for which kinds of items are shown and can be selected. Construction groups
 * types by namespace into ApNamespace nodes. Init then links parents and applies the current
 * filter, and each FilterText change refilters the namespaces and publishes the matching ones.
 * Items report selection here through ValidateSelection, which enforces single selection or, when
 * fields are shown, keeps selected fields and methods on one type. The GetSelected methods read
 * the result back from the types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Input;
using CodeTrack.Base;
using Mono.Cecil;
using Newtonsoft.Json;

namespace CodeTrack.Common
{
	[DataContract(IsReference = true)]
	public class AssemblyPickerModel : NotifyingEntity
	{
		[DataMember] IEnumerable<IApItem> _FilteredItems;
		[DataMember] public IEnumerable<ApNamespace> Namespaces { get; set; }
		[DataMember] public bool ShowFields { get; set; }
		[DataMember] public bool ShowMethods { get; set; }
		public bool SingleSelect { get; set; }


		[JsonIgnore]
		public IEnumerable<IApItem> FilteredItems
		{
			get { return _FilteredItems; }
			set {
				if (value == _FilteredItems) return;
				_FilteredItems = value;
				OnPropertyChanged("FilteredItems");
			}
		}

		[DataMember] public bool CanSelectType { get; set; }
		[DataMember] public bool CanSelectMethod { get; set; }
		[DataMember] public bool CanSelectField { get; set; }
		[DataMember] public bool FieldsOfOneTypeOnly { get; set; }

		string _FilterText;
		ApType _SelectedType;

		[JsonIgnore]
		public string FilterText
		{
			get { return _FilterText; }
			set {
				if (value == _FilterText) return;
				_FilterText = value;
				UpdateItemsOnFilter(value);
				OnPropertyChanged("FilterText");
			}
		}

		void UpdateItemsOnFilter(string filter)
		{
			// A null filter is treated as empty, and the trimmed text is uppercased once before
			// being passed to every namespace.
			filter = (filter ?? "").Trim();

			foreach (var ns in Namespaces) {
				ns.UpdateFilter(filter.ToUpperInvariant());
			}

			// Where is deferred, so FilteredItems reflects each namespace's MatchesFilter at the
			// moment it is enumerated.
			FilteredItems = Namespaces.Where(n => n.MatchesFilter);
		}

		public void Init()
		{
			foreach (var apNamespace in Namespaces) {
				// Passes null because namespaces sit at the top with no parent item.
				apNamespace.InitParent(null);
			}

			UpdateItemsOnFilter(FilterText);
		}

		public AssemblyPickerModel(Assembly assembly, bool showMethods = false, bool showFields = false, bool canSelectType = false, bool canSelectField = true, bool canSelectMethod = true, bool singleSelect = false, bool fieldsOfOneTypeOnly = true)
		{
			FieldsOfOneTypeOnly = fieldsOfOneTypeOnly;
			CanSelectField = canSelectField;
			CanSelectMethod = canSelectMethod;
			CanSelectType = canSelectType;
			_SelectedItem = null;
			SingleSelect = singleSelect;
			ShowMethods = showMethods;
			ShowFields = showFields;
			// ToArray materializes the namespace nodes once, so later enumerations reuse the same
			// objects and their selection state.
			Namespaces = assembly.Modules.SelectMany(n => n.GetTypes()).GroupBy(n => n.Namespace).Select(n => new ApNamespace(n, this, showMethods, showFields)).ToArray();
		}


		public AssemblyPickerModel(AssemblyDefinition assembly, bool showMethods = false, bool showFields = false, bool canSelectType = false, bool canSelectField = true, bool canSelectMethod = true, bool singleSelect = false, bool fieldsOfOneTypeOnly = true)
		{
			FieldsOfOneTypeOnly = fieldsOfOneTypeOnly;
			CanSelectField = canSelectField;
			CanSelectMethod = canSelectMethod;
			CanSelectType = canSelectType;
			_SelectedItem = null;
			SingleSelect = singleSelect;
			ShowMethods = showMethods;
			ShowFields = showFields;
			Namespaces = assembly.Modules.SelectMany(n => n.Types).GroupBy(n => n.Namespace).Select(n => new ApNamespace(n, this, showMethods, showFields)).ToArray();
		}

		[JsonIgnore] IApItem _SelectedItem { get; set; }
		[JsonIgnore]
		public IEnumerable<ApType> AllTypes => Namespaces.SelectMany(n => n.Types.Concat(n.Types.SelectMany(q => q.GetTypesRecursive())));

		internal void ValidateSelection(IApItem selectedItem, ApType parentType)
		{
			// The type is recorded on every call, so GetSelectedFields follows the type of the
			// most recent selection.
			_SelectedType = parentType;
			if (SingleSelect) {
				if (_SelectedItem != null) {
					// Clearing the previous item goes through its setter, which skips validation
					// when turning off, so this does not recurse.
					_SelectedItem.IsSelected = false;
				}
			}
			else if (ShowFields && FieldsOfOneTypeOnly) {
				//make sure that we are validating only from the current selected type
				foreach (var item in AllTypes.Where(n => n != _SelectedType).SelectMany(n => n.SubItems)) {
					//unselect all methods from other types
					var method = item as ApMethod;
					if (method != null && method.IsSelected) {
						method.IsSelected = false;
					}
					else {
						//unselect all fields from other types
						var field = item as ApField;
						if (field != null && field.IsSelected) {
							field.IsSelected = false;
						}
					}
				}
			}
			_SelectedItem = selectedItem;
		}

		public IEnumerable<ApField> GetSelectedFields()
		{
			// With FieldsOfOneTypeOnly set, only fields of the last type passed to
			// ValidateSelection count; otherwise the fields of all types are scanned.
			return AllTypes.Where(n => !FieldsOfOneTypeOnly || n == _SelectedType).SelectMany(n => n.Fields).Where(n => n.IsSelected);
		}

		public IEnumerable<ApMethod> GetSelectedMethods()
		{
			return AllTypes.SelectMany(n => n.Methods).Where(n => n.IsSelected);
		}

		public IEnumerable<ApType> GetSelectedTypes()
		{
			return AllTypes.Where(n => n.IsSelected);
		}

		public ICommand OkCommand { get; set; }
		public ICommand CancelCommand { get; set; }
	}
}
