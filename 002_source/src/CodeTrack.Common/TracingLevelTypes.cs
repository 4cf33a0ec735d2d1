/*
 * Profiling depth levels, where DeepTracing is an alias for DeepTrace.
 */
namespace CodeTrack.Common
{
	public enum TracingLevelTypes {
		Sampling = 0,
		Tracing=1,
		DeepTrace = 2,
		DeepTracing = DeepTrace
	}
}
