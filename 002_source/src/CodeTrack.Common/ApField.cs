/*
 * Represents one field as a leaf entry in a selectable assembly tree. It has no children and takes
 * its title from the field's type name and field name. When it is selected, it asks the owning
 * model to validate the selection, so the model can clear conflicting choices elsewhere.
 */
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
	[DataContract(IsReference = true), DebuggerDisplay("Field {Title}")]
	public class ApField : NotifyingEntity, IApItem
	{
		[JsonIgnore] public IEnumerable<IApItem> FilteredItems
		{
			get { return Children; }
		}

		[DataMember] [JsonIgnore] public AssemblyPickerModel Model { get; set; }
		[JsonIgnore] public IEnumerable<IApItem> Children => Enumerable.Empty<IApItem>();
		[JsonIgnore] public IApItem Parent { get; set; }
		[JsonIgnore] public bool MatchesFilter { get; set; }

		/// <summary>
		/// Joins the parent's full name to the last space-separated word of Title, which is the
		/// field name. For example, a Title of "X count" under parent "N.Foo" gives "N.Foo.count".
		/// With no parent name it falls back to the whole Title.
		/// </summary>
		[JsonIgnore] public string FullName => string.IsNullOrEmpty(Parent?.FullName) ? Title : Parent.FullName + "." + Title.Split(' ').LastOrDefault();

		[JsonIgnore]
		public bool IsSelected
		{
			get { return _IsSelected; }
			set {
				if (value == _IsSelected) return;
				if (value) {
					Model.ValidateSelection(this, ParentType);
				}
				_IsSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		[DataMember] public string Title { get; set; }

		[DataMember] public ApType ParentType { get; set; }
		bool _IsSelected;


		public ApField(FieldInfo field, AssemblyPickerModel model, ApType parentType)
		{
			ParentType = parentType;
			Model = model;
			Title = field == null ? "" : string.Format("{0} {1}", field.FieldType.GetTypeName(), field.Name);
		}

		public ApField(FieldDefinition field, AssemblyPickerModel model, ApType parentType)
		{
			ParentType = parentType;
			Model = model;
			Title = field == null ? "" : string.Format("{0} {1}", field.FieldType.GetTypeName(), field.Name);
		}
	}
}
