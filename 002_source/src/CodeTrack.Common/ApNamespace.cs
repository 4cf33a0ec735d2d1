/*
 * One namespace node of the assembly picker's tree, built from either reflection types or
 * Mono.Cecil type definitions grouped by namespace. After the tree is built, InitParent must run
 * down from the root so that each type gets its parent, which ApType.FullName depends on.
 * UpdateFilter then marks which nodes stay visible for a search text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using CodeTrack.Base;
using Mono.Cecil;
using Newtonsoft.Json;

namespace CodeTrack.Common
{
	[DataContract(IsReference = true), DebuggerDisplay("Namespace {Title}")]
	public class ApNamespace : NotifyingEntity, IApItem
	{
		[DataMember] [JsonIgnore] public AssemblyPickerModel Model { get; set; }
		[DataMember] public string Title { get; set; }
		[DataMember] public ApType[] Types { get; set; }

		[JsonIgnore] public IApItem Parent { get; set; }
		[JsonIgnore] public bool MatchesFilter { get; set; }
		[JsonIgnore] public IEnumerable<IApItem> Children => Types;
		[JsonIgnore] public IEnumerable<IApItem> FilteredItems => Types.Where(n => n.MatchesFilter);
		[JsonIgnore] public string FullName => Title;

		// a namespace itself can't be picked
		[JsonIgnore] public bool IsSelected { get { return false; } set { } }

		public ApNamespace(IGrouping<string, System.Type> types, AssemblyPickerModel model, bool showMethods, bool showFields)
		{
			Model = model;
			// The group key is null for the global namespace, which is shown with an empty title.
			Title = types.Key ?? "";
			// Nested reflection types are dropped here because each ApType builds its own nested
			// types.
			Types = types.Where(n => !n.IsNested).Select(n => new ApType(n, model, showMethods, showFields)).ToArray();
		}

		public ApNamespace(IGrouping<string, TypeDefinition> types, AssemblyPickerModel model, bool showMethods, bool showFields)
		{
			Model = model;
			Title = types.Key ?? "";
			Types = types.Select(n => new ApType(n, model, showMethods, showFields)).ToArray();
		}

		internal void InitParent(IApItem parent)
		{
			Parent = parent;
			foreach (var t in Types) t.InitParent(this);
		}

		internal void UpdateFilter(string filter)
		{
			var any = false;
			foreach (var t in Types) {
				// Every type is visited rather than stopping at the first match, because the call
				// also sets each type's own MatchesFilter.
				any |= t.UpdateFilter(filter);
			}
			// With an empty filter, the namespace stays visible even if it holds no types.
			MatchesFilter = any || filter.Length == 0;
		}
	}
}
