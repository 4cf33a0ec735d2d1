/*
 * Represents one method as a leaf entry in the selectable assembly tree, built from either a
 * reflection method or a Cecil method definition. Its title is the method name followed by a
 * comma-joined list of parameter type names. Selecting it goes through the owning model's
 * validation, which may deselect other items.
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
	[DataContract(IsReference = true), DebuggerDisplay("Method {Title}")]
	public class ApMethod : NotifyingEntity, IApItem
	{
		[JsonIgnore] public IEnumerable<IApItem> FilteredItems
		{
			get { return Children; }
		}

		[DataMember] [JsonIgnore] public AssemblyPickerModel Model { get; set; }
		[JsonIgnore] public IEnumerable<IApItem> Children => Enumerable.Empty<IApItem>();
		[JsonIgnore] public IApItem Parent { get; set; }
		[JsonIgnore] public bool MatchesFilter { get; set; }
		[DataMember] public string Title { get; set; }

		public string MethodName
		{
			// Takes the text before the first '(', so a Title of "Run(A,B)" yields "Run".
			get { return Title.Split('(').FirstOrDefault(); }
		}

		[DataMember] public ApType ParentType { get; set; }


		public ApMethod(MethodInfo method, AssemblyPickerModel model, ApType parentType)
		{
			ParentType = parentType;
			Model = model;
			Title = method == null ? "" : string.Format("{0}({1})", method.Name, string.Join(",", method.GetParameters().Select(n => n.ParameterType.GetTypeName())));
		}

		public ApMethod(MethodDefinition method, AssemblyPickerModel model, ApType parentType)
		{
			ParentType = parentType;
			Model = model;
			Title = method == null ? "" : string.Format("{0}({1})", method.Name, string.Join(",", method.Parameters.Select(n => n.ParameterType.GetTypeName())));
		}

		/// <summary>
		/// Unlike fields, the whole Title including the parameter list is appended, which keeps
		/// overloads distinct.
		/// </summary>
		[JsonIgnore] public string FullName => string.IsNullOrEmpty(Parent?.FullName) ? Title : Parent.FullName + "." + Title;

		[JsonIgnore]
		public bool IsSelected
		{
			get { return _IsSelected; }
			set {
				if (value == _IsSelected) return;
				// Only selecting calls validation, and it runs before the flag changes, so
				// deselection performed by the model never re-enters it.
				if (value) {
					Model.ValidateSelection(this, ParentType);
				}
				_IsSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		bool _IsSelected;
	}
}
