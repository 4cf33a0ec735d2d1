/*
 * CLR suspend reasons as bytes, where no member has the value 5.
 */
namespace rawdata {
	public enum ClrSuspendReason : byte {
		OTHER = 0,
		FOR_GC = 1,
		FOR_APPDOMAIN_SHUTDOWN = 2,
		FOR_CODE_PITCHING = 3,
		FOR_SHUTDOWN = 4,
		FOR_INPROC_DEBUGGER = 6,
		FOR_GC_PREP = 7,
		FOR_REJIT = 8
	}
}
