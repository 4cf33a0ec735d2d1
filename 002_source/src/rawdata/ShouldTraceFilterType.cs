/*
 * Byte codes 1 to 11 naming what a trace filter compares, such as names, tokens, the process or
 * the thread.
 */
using System.Diagnostics.CodeAnalysis;

namespace rawdata  {
	public enum ShouldTraceFilterType : byte {
		AssemblyName = 1,
		FileName = 2,
		TypeName = 3,
		TypeToken = 4,
		MethodName = 5,
		MethodToken = 6,
		ProcessName = 7,
		ProcessPath = 8,
		ThreadName = 9,
		FullMethodName = 10,
		FullMethodNameWithArguments = 11,
	}
}
