/*
 * A byte enum whose first six members take the same values as their LeftHandItems counterparts, so
 * casting between the two keeps their meaning. The remaining names are aliases of those six
 * values, so there are no process or thread items.
 */
using CodeTrack.Common.TraceFiltering;

namespace CodeTrack.Common.MethodRules
{
	public  enum MethodRuleLeftHandItems : byte
	{
		TypeName = (byte)LeftHandItems.TypeName,
		AssemblyName = (byte)LeftHandItems.AssemblyName,
		Filename = (byte)LeftHandItems.Filename,
		MethodName = (byte)LeftHandItems.MethodName,
		FullName = (byte)LeftHandItems.FullName,
		FullNameAndArgs = (byte)LeftHandItems.FullNameAndArgs,
		TypeNames = TypeName,
		AssemblyFullName = AssemblyName,
		AssemblyPath = Filename,
		RoutineNames = MethodName,
		SimpleNamesWithClassNames = FullName,
		NamesWithClassNames = FullNameAndArgs,
	}
}
