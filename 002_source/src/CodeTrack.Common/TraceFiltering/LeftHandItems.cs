namespace CodeTrack.Common.TraceFiltering
{
	public  enum LeftHandItems : byte
	{
		TypeName = 0,
		AssemblyName = 1,
		Filename = 2,
		MethodName = 3,
		FullName = 4,
		FullNameAndArgs = 5,
		/// <summary>
		/// ProcessName through ThreadName have no counterpart in MethodRuleLeftHandItems.
		/// </summary>
		ProcessName = 6,
		ProcessPath = 7,
		ThreadName = 8,
		// the names the trace filter's assembly picker (Controls/TraceFilter/PickFromAssemblyCommand) uses, by the text it puts in the line
		ClassNamed = TypeName,
		Namespace = AssemblyName,
		ClassContaining = Filename,
		MethodToReturnAnyException = MethodName,
		MethodReturningAnyException = FullName,
		AnyMethodToReturnAnyException = FullNameAndArgs,
	}
}
